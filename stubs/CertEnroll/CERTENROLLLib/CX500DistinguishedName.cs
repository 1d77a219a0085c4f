// Stand-in for CERTENROLLLib.CX500DistinguishedName (Windows certificate enrolment COM).
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
    /// <summary>A distinguished name such as "CN=host, O=Org, C=US".</summary>
    public class CX500DistinguishedName : IX500DistinguishedName
    {
        internal X509Name Name { get; private set; }

        /// <summary>
        /// The name is read in the order given, its parts separated by commas; a malformed name
        /// throws ArgumentException.
        /// </summary>
        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            Name = new X509Name(strName);
        }
    }
}
