// Stand-in for Microsoft.Web.Administration.ApplicationDefaults (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XmlElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get { return GetString("applicationPool"); }
            set { this["applicationPool"] = value; }
        }
    }
}
