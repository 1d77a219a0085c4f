// Stand-in for Microsoft.Web.Administration.SiteLogFile (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class SiteLogFile : ConfigurationElement
    {
        internal SiteLogFile(XmlElement element) : base(element)
        {
        }

        public bool Enabled
        {
            get { return GetBool("enabled", true); }
            set { this["enabled"] = value; }
        }
    }
}
