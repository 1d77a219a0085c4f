/*
 * Holds the name of one IIS site cached in SiteManager.Sites.
 */
namespace MeshServersCommon
{
    public class WebSite
    {
        public string Name { get; }

        public WebSite(string name)
        {
            Name = name;
        }
    }
}
