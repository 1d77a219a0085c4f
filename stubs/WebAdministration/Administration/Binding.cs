// Stand-in for Microsoft.Web.Administration.Binding (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class Binding : ConfigurationElement
    {
        internal Binding(XmlElement element) : base(element)
        {
        }

        public string Protocol { get { return GetString("protocol"); } }

        /// <summary>address:port:host, for example "*:443:".</summary>
        public string BindingInformation { get { return GetString("bindingInformation"); } }

        public string CertificateStoreName { get { return GetString("certificateStoreName"); } }

        /// <summary>The certificate thumbprint, set as hex, as bytes; null without a certificate.</summary>
        public byte[] CertificateHash
        {
            get
            {
                string hex = GetString("certificateHash");
                if (hex.Length == 0 || hex.Length % 2 != 0) return null;
                var hash = new byte[hex.Length / 2];
                for (int i = 0; i < hash.Length; i++) hash[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                return hash;
            }
        }
    }
}
