// Stand-in for Microsoft.Web.Administration.ApplicationPool (IIS). There are no worker processes,
// so a recycle only counts how often the pool was recycled.
using System.Globalization;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement element) : base(element)
        {
        }

        public string Name { get { return GetString("name"); } }

        public string ManagedRuntimeVersion
        {
            get { return GetString("managedRuntimeVersion"); }
            set { this["managedRuntimeVersion"] = value; }
        }

        public ObjectState Recycle()
        {
            int count;
            int.TryParse(GetString("recycleCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
            this["recycleCount"] = count + 1;
            return ObjectState.Started;
        }
    }
}
