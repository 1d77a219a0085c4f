// Stand-in for Microsoft.Web.Administration.ConfigurationSection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element) : base(element)
        {
        }
    }
}
