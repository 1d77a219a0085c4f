// Stand-in for Microsoft.Web.Administration.SiteCollection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(ServerManager manager, XmlElement sites) : base(sites, "site", e => new Site(manager, e))
        {
        }

        /// <summary>
        /// Adds a site with a root application and virtual directory at physicalPath, and one
        /// http binding on the port for all addresses. Its id is one above the highest id in use.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            return Add(name, "http", "*:" + port + ":", physicalPath);
        }

        /// <summary>
        /// The same, with one binding of the given protocol and "address:port:host" information.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            int id = 0;
            foreach (Site existing in this)
            {
                int existingId;
                if (int.TryParse(existing.GetString("id"), out existingId) && existingId > id) id = existingId;
            }

            Site site = CreateElement("site");
            site["name"] = name;
            site["id"] = id + 1;
            XmlElement application = Parent.OwnerDocument.CreateElement("application");
            application.SetAttribute("path", "/");
            XmlElement virtualDirectory = Parent.OwnerDocument.CreateElement("virtualDirectory");
            virtualDirectory.SetAttribute("path", "/");
            virtualDirectory.SetAttribute("physicalPath", physicalPath);
            application.AppendChild(virtualDirectory);
            site.Element.AppendChild(application);
            Add(site);

            Binding binding = site.Bindings.CreateElement("binding");
            binding["protocol"] = bindingProtocol;
            binding["bindingInformation"] = bindingInformation;
            site.Bindings.Add(binding);
            return site;
        }
    }
}
