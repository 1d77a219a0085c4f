// Stand-in for Microsoft.Web.Administration.VirtualDirectory (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XmlElement element) : base(element)
        {
        }

        public string Path { get { return GetString("path"); } }

        public string PhysicalPath
        {
            get { return GetString("physicalPath"); }
            set { this["physicalPath"] = value; }
        }
    }
}
