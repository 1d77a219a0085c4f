// Stand-in for Microsoft.Web.Administration.ApplicationCollection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XmlElement site) : base(site, "application", e => new Application(e))
        {
        }

        /// <summary>The application at the path, such as "/", or null.</summary>
        public Application this[string path] { get { return Find("path", path); } }
    }
}
