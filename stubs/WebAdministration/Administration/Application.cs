// Stand-in for Microsoft.Web.Administration.Application (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class Application : ConfigurationElement
    {
        internal Application(XmlElement element) : base(element)
        {
        }

        public string Path { get { return GetString("path"); } }

        /// <summary>Without its own pool, the application uses the site's default pool.</summary>
        public string ApplicationPoolName
        {
            get
            {
                string pool = GetString("applicationPool");
                if (pool.Length == 0 && Element.ParentNode is XmlElement)
                {
                    XmlElement defaults = ((XmlElement)Element.ParentNode)["applicationDefaults"];
                    if (defaults != null) pool = defaults.GetAttribute("applicationPool");
                }
                return pool;
            }
            set { this["applicationPool"] = value; }
        }

        public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection(Element); } }
    }
}
