// Stand-in for Microsoft.Web.Administration.VirtualDirectoryCollection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XmlElement application) : base(application, "virtualDirectory", e => new VirtualDirectory(e))
        {
        }

        /// <summary>The virtual directory at the path, such as "/", or null.</summary>
        public VirtualDirectory this[string path] { get { return Find("path", path); } }
    }
}
