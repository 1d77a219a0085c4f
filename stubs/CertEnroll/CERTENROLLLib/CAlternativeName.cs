// Stand-in for CERTENROLLLib.CAlternativeName (Windows certificate enrolment COM).
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
    /// <summary>One subject alternative name.</summary>
    public class CAlternativeName
    {
        /// <summary>Object identifier of a user principal name in an other-name entry.</summary>
        private const string UserPrincipalNameOid = "1.3.6.1.4.1.311.20.2.3";

        internal GeneralName Name { get; private set; }

        /// <summary>Takes a URL, a DNS name, an e-mail address or a user principal name; any other type throws.</summary>
        public void InitializeFromString(AlternativeNameType Type, string strValue)
        {
            switch (Type)
            {
                case AlternativeNameType.XCN_CERT_ALT_NAME_URL:
                    Name = new GeneralName(GeneralName.UniformResourceIdentifier, strValue);
                    break;
                case AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME:
                    Name = new GeneralName(GeneralName.DnsName, strValue);
                    break;
                case AlternativeNameType.XCN_CERT_ALT_NAME_RFC822_NAME:
                    Name = new GeneralName(GeneralName.Rfc822Name, strValue);
                    break;
                case AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME:
                    Name = new GeneralName(GeneralName.OtherName, new DerSequence(new DerObjectIdentifier(UserPrincipalNameOid), new DerTaggedObject(true, 0, new DerUtf8String(strValue))));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(Type), Type, "Alternative name type not supported.");
            }
        }
    }
}
