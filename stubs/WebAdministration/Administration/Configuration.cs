// Stand-in for Microsoft.Web.Administration.Configuration (IIS): the applicationHost file, whose
// sections for one site sit under a location element with the site's path.
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XmlElement _root;

        internal Configuration(XmlElement root)
        {
            _root = root;
        }

        /// <summary>
        /// The section at sectionPath, such as "system.webServer/security/authentication/
        /// anonymousAuthentication", under the location of locationPath; created when missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XmlElement location = null;
            foreach (XmlElement candidate in _root.GetElementsByTagName("location"))
            {
                if (candidate.ParentNode == _root && candidate.GetAttribute("path") == locationPath) location = candidate;
            }
            if (location == null)
            {
                location = _root.OwnerDocument.CreateElement("location");
                location.SetAttribute("path", locationPath);
                _root.AppendChild(location);
            }

            XmlElement element = location;
            foreach (string name in sectionPath.Split('/'))
            {
                element = ServerManager.ChildElement(element, name);
            }
            return new ConfigurationSection(element);
        }
    }
}
