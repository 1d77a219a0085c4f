using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using CERTENROLLLib;
using EMAInterface.helpers.Interface;
using MeshServersCommon.code;
using MeshServersCommon.code.CertificateManagement;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon
{
    /// <summary>
    /// Instance members implement ICertificateOperations, several by forwarding to a static method
    /// that does the same job (IssueSignedCertificate to IssueSignedCert,
    /// CreateSelfSignedCertificate to CreateSelfSignedCert, and so on), so callers can use either
    /// form.
    /// </summary>
    public class CertificateOperations : ICertificateOperations
    {
        /// <summary>
        /// Thirteen 40-character uppercase hexadecimal strings.
        /// </summary>
        public static readonly string[] ValidRootCerts = 
        {
            "4F9C933A69D28C81EAFF4386EDE478B08BF2BA90",
            "FD5940D8FD585545614FEA6DA455F25D224B00C9",
            "65C655A73A9A8014D19D486BB514B4E3274C6CA4",
            "69A9681B147EA251E9EE51BF2A2C2A6FD9582240",
            "850BFE588F8A5E5D6B7C1A19173412720641DAB5",
            "22D42299B92DC7AF60D483DADE71A9138B3CC699",
            "7D57CBB76FC05045203BF6675B044C359D505FAF",
            "57BD6D5012FEB4F487AC03A33EE0614A81A67D6B",
            "D272107E7AA6F588DE52644568F32425BAEC0A01",
            "6F8E3810757220EE8180083E89C7AC05461E7BE5",
            "030B40493DDAE7256625D28DC0883DB1A7EBA64A",
            "D68D9AF2533D36CE932261C5958747B3E3062A71", 
            "F5DD114A6DB5B78A7D4A67C052A6247309478B17",
        };

        public static readonly int FirstIndexToSupportUpdate = 4;
        private readonly IEmaSettings _emaSettings;
        private readonly IMeshDatabaseWrapper _databaseWrapper;

        /// <summary>
        /// Either argument left null is replaced by a fresh MeshSettings or MeshDatabaseWrapper, so
        /// the parameterless call works against the default settings and database;
        /// GetCertificateFromMachineStore passes these same defaults explicitly.
        /// </summary>
        public CertificateOperations(IEmaSettings emaSettings = null, IMeshDatabaseWrapper databaseWrapper = null)
        {
            this._emaSettings = emaSettings ?? new MeshSettings();
            _databaseWrapper = databaseWrapper ?? new MeshDatabaseWrapper();
        }

        #region class Bers
        /// <summary>
        /// Holds one decoded BER constructed value as an untyped ArrayList. DecodeBER fills it with
        /// byte arrays and nested BerSEQUENCE2 objects; the other item types GetDebugString
        /// understands must be added by hand.
        /// </summary>
        public class BerSEQUENCE2
        {
            public ArrayList sequence;

            public BerSEQUENCE2(ArrayList sequence)
            {
                this.sequence = sequence;
            }

            /// <summary>
            /// Joins each item's own ToString with ", " inside braces. The length test is true only
            /// after the first item, because str starts as the one-character "{". An empty sequence
            /// gives "{}".
            /// </summary>
            public override string ToString()
            {
                var str = "{";
                foreach (var x in sequence)
                {
                    if (str.Length != 1) str += ", ";
                    str += x.ToString();
                }

                str += "}";
                return str;
            }

            /// <summary>
            /// Renders one item per line with CRLF endings and writes child sequences three spaces
            /// deeper than ident. Item types are matched by exact GetType, so subclasses and any
            /// type not tested below produce no output line.
            /// </summary>
            public string GetDebugString(string ident)
            {
                var str2 = new StringBuilder();
                str2.Append(ident).Append("SEQUENCE:\r\n");
                str2.Append(ident).Append("{\r\n");
                foreach (var x in sequence)
                {
                    if (x.GetType() == typeof(BerSEQUENCE2))
                    {
                        str2.Append(((BerSEQUENCE2)x).GetDebugString(ident + "   "));
                        continue;
                    }

                    if (x.GetType() == typeof(BerOCTETS))
                    {
                        var oct = (BerOCTETS)x;
                        str2.Append(ident).Append("   OCTETS:\r\n");
                        str2.Append(ident).Append("   {\r\n");
                        str2.Append(ident).Append("      ").Append(oct.ToString()).Append("\r\n");
                        str2.Append(ident).Append("   }\r\n");
                        continue;
                    }

                    if (x.GetType() == typeof(BerOID))
                    {
                        var oid = (BerOID)x;
                        str2.Append(ident).Append("   OID: ").Append(oid.ToString()).Append("\r\n");
                        continue;
                    }

                    if (x.GetType() == typeof(int))
                    {
                        str2.Append(ident).Append("   INTEGER: ").Append(((int)x).ToString()).Append("\r\n");
                        continue;
                    }

                    if (x.GetType() == typeof(uint))
                    {
                        str2.Append(ident).Append("   UINTEGER: ").Append(((uint)x).ToString()).Append("\r\n");
                        continue;
                    }

                    if (x.GetType() == typeof(System.Net.IPAddress))
                    {
                        str2.Append(ident).Append("   IPADDRESS: ").Append(((System.Net.IPAddress)x).ToString()).Append("\r\n");
                    }
                }

                str2.Append(ident).Append("}\r\n");

                return str2.ToString();
            }

            /// <summary>
            /// Walks the tag-length-value triples in buffer[off, off+len) and returns them as one
            /// sequence. Tags 0x02 and 0x04 are copied out as raw byte arrays, tags 0x30 and 0xA4
            /// are decoded recursively over their content, and every other tag is stepped over
            /// without being recorded. Trace for 30 03 02 01 05 at off 0, len 5: tag 0x30 with
            /// length 3 recurses on offset 2, length 3, which copies the single byte 0x05. x then
            /// advances by 2+3 to 5, the loop ends, and the result is {{[05]}}.
            /// </summary>
            public static BerSEQUENCE2 DecodeBER(byte[] buffer, int off, int len)
            {
                var x = off;
                var seq = new ArrayList();
                while (x < (off + len))
                {
                    var b = buffer[x + 0];
                    int l = buffer[x + 1];
                    // Long-form lengths: 0x81 means the next byte is the length, and 0x82 means
                    // the next two bytes are a big-endian length. x is moved past those extra
                    // bytes so that x+2 still points at the content. Example: 04 82 01 00 gives l
                    // = 0x0100 = 256. Only these two long forms are recognised.
                    if (l == 0x81)
                    {
                        l = buffer[x + 2];
                        x += 0x01;
                    }
                    else if (l == 0x82)
                    {
                        l = (buffer[x + 2] << 8) + buffer[x + 3];
                        x += 0x02;
                    }

                    if ((b == 0x02) || (b == 0x04))
                    {
                        var oct = new byte[l];
                        Array.Copy(buffer, x + 2, oct, 0, l);
                        seq.Add(oct);
                    }
                    else if ((b == 0x30) || (b == 0xA4))
                    {
                        seq.Add(DecodeBER(buffer, x + 2, l));
                    }

                    // Steps over the tag byte, the length byte and the content to reach the next
                    // element. Together with the x adjustment above, this also skips any long-form
                    // length bytes.
                    x += (2 + l);
                }

                return new BerSEQUENCE2(seq);
            }
        }

        /// <summary>
        /// A numeric object identifier held as its list of arcs, for example {1, 2, 840}.
        /// </summary>
        public class BerOID
        {
            public int[] oid;

            /// <summary>
            /// Gives the arcs joined by dots inside double quotes, so {1, 2, 840} becomes "1.2.840"
            /// with the quotes included. As in BerSEQUENCE2.ToString, a length of 1 means only the
            /// opening quote has been written so far.
            /// </summary>
            public override string ToString()
            {
                var str = "\"";
                for (var i = 0; i < oid.Length; i++)
                {
                    if (str.Length != 1) str += ".";
                    str += oid[i].ToString();
                }

                str += "\"";
                return str;
            }
        }

        /// <summary>
        /// Wraps a byte string and decides once, in the constructor, whether ToString shows it as
        /// text or as hex.
        /// </summary>
        public class BerOCTETS
        {
            public byte[] octets;

            /// <summary>
            /// True unless the constructor finds a zero byte, so an empty array counts as text.
            /// </summary>
            public bool text;

            /// <summary>
            /// Stops scanning at the first 0x00. Any other byte value, including bytes that are not
            /// valid UTF-8, leaves text true.
            /// </summary>
            public BerOCTETS(byte[] octets)
            {
                this.octets = octets;
                this.text = true;
                foreach (var b in octets)
                {
                    if (b != 0x00) continue;
                    text = false;
                    break;
                }
            }

            /// <summary>
            /// The text form decodes UTF-8 between quotes, and Encoding.UTF8 turns invalid
            /// sequences into replacement characters. Otherwise each byte becomes two uppercase hex
            /// digits joined by commas, so {0x41, 0x00, 0xFF} gives "41,00,FF".
            /// </summary>
            public override string ToString()
            {
                if (this.text)
                {
                    return "\"" + Encoding.UTF8.GetString(this.octets, 0, this.octets.Length) + "\"";
                }

                var str = "\"";
                for (var i = 0; i < this.octets.Length; i++)
                {
                    if (str.Length != 1) str += ",";
                    str += octets[i].ToString("X2");
                }

                str += "\"";
                return str;
            }
        }
        #endregion
       
        /// <summary>
        /// Name prefix that RemoveEmaRootCertificatesFromMachineStore matches, ignoring case,
        /// against the name GetCertificateString returns.
        /// FindEmaRootCertificatesFromLocalMachineTrustedRootStore uses the narrower literal
        /// "MeshRoot-" instead.
        /// </summary>
        public const string RootCertCommonNamePrefix = "MeshRoot";
        public const string RootCertNameInDb = "MeshRootCert";
        public const string AmtSetupRootCertCommonNamePrefix = "MeshAmtActivateRoot";
        public const string AmtSetupRootCertNameInDb = "MeshAmtActivateRoot";
        public const string SwarmCertNameInDb = "MeshSwarmServerCert";
        public const string WebCertNameInDb = "WebTlsCert";
        public const string RecoveryCertNameInDb = "RecoveryCert";
        /// <summary>
        /// Default RSA modulus size in bits. AmtKeySize and AmtKeySizeString hold the same 2048 as
        /// an int and as a string, so a change to one must be made to the other.
        /// </summary>
        public const int NormalKeySize = 3072;
        public const int AmtKeySize = 2048;
        public const string AmtKeySizeString = "2048";
        public const string CertUsCountryCode = "US";
        public const string CertMeshOrgName = "Mesh";
        public const string CertEmaOrgName = "EMA";
        public const string CertRecoveryOrgName = "Recovery";
        /// <summary>
        /// Account name in domain\name form that is granted read access to private keys when
        /// addIISAccount is set. It is passed as a string, so CryptoKeyAccessRule resolves it as an
        /// NTAccount.
        /// </summary>
        public const string IISDefaultAppPool = "IIS AppPool\\DefaultAppPool";
        /// <summary>
        /// Subject OU that IssueSignedCert writes into TlsConfig, TlsSwitchbox and AllPermissions
        /// certificates, and that IsAmtActivationCert looks for.
        /// </summary>
        private const string ORG_UNIT_NAME = "Intel(R) Client Setup Certificate";
        /// <summary>
        /// Prefixed to the escaped distinguished name to form the URL alternative name in
        /// AddCommonAlternativeNames.
        /// </summary>
        private const string LDAPPathPrefix = "LDAP://";

        #region Certificate issuing, signing, parsing, tools.

        /// <summary>
        /// Bundle of arguments for CreateSelfSignedCertificate, which copies the fields it needs
        /// into CreateSelfSignedCert.
        /// </summary>
        public class CertificateCreationProperties
        {
            public string CommonName { get; set; }
            public string[] DnsNames { get; set; }
            public string OrgName { get; set; }
            public string OrgUnitName { get; set; }
            public string CountryCode { get; set; }
            public SignatureAlgorithm SigAlg { get; set; }
            public X509KeyStorageFlags KeyStorageFlags { get; set; }
            public IssueCertType CertType { get; set; }
            public int KeySize { get; set; }
            public bool IsCaCert { get; set; }
            public bool IsThisEmaRootCert { get; set; }
        }

        /// <summary>
        /// Selects the key usage, extended key usages, CA flag and OU that IssueSignedCert applies.
        /// The explicit numbers keep each member's value fixed even if members are reordered.
        /// </summary>
        public enum IssueCertType
        {
            SubCA = 0,
            TlsClientLocal = 1,
            TlsClientRemote = 2,
            TlsServer = 3,
            TlsConfig = 4,
            AllPermissions = 5,
            TlsSwitchbox = 6,
            WebServer = 7,
            Generic = 8,
            MTLS = 9,
            TLSClient = 10,
        }

        /// <summary>
        /// Holds the three extended key usage OIDs as compile-time constants. IssueSignedCert
        /// writes the same strings as literals, and IsAmtActivationCert looks up the third one.
        /// </summary>
        private struct IntelEnhancedKeyUsageOids
        {
            public const string INTEL_AMT_REMOTE_CONSOLE_OID = "2.16.840.1.113741.1.2.1";      // EKU required for remote AMT control.
            public const string INTEL_AMT_LOCAL_CONSOLE_OID = "2.16.840.1.113741.1.2.2";       // EKU required for local AMT control.
            public const string INTEL_AMT_CLIENT_SETUP_CERTIFICATE_OID = "2.16.840.1.113741.1.2.3"; // EKU required for AMT WS-Man and configuration.
        }

        /// <summary>
        /// Nests a single constant that names the RSA algorithm as a string.
        /// </summary>
        private struct RequestSubmissionOptions
        {
            public struct HashAlgorithmNames
            {
                public const string BCRYPT_RSA_ALGORITHM = "RSA";
            }
        }

        /// <summary>
        /// Only SHA256, SHA384 and SHA512 are accepted by IssueSignedCert and CreateSelfSignedCert;
        /// the other members make those methods return null.
        /// </summary>
        public enum SignatureAlgorithm
        {
            MD2 = 0,
            MD4 = 1,
            MD5 = 2,
            SHA1 = 3,
            SHA256 = 4,
            SHA384 = 5,
            SHA512 = 6,
        }


        /// <summary>
        /// Pulls a display name out of a distinguished-name string: the CN value if "CN=" appears
        /// anywhere, otherwise the O value, otherwise "Unknown". Each value ends at the next comma,
        /// except an O value that starts with a double quote, which runs to the closing quote so
        /// that embedded commas survive. Examples: "CN=MeshRoot-1, O=Mesh" gives MeshRoot-1,
        /// O="Acme, Inc", C=US gives Acme, Inc, and "C=US" gives Unknown.
        /// </summary>
        public static string GetCertificateString(string certDataStr)
        {
            var s = "";
            var i = certDataStr.IndexOf("CN=");

            if (i >= 0)
            {
                s = certDataStr.Substring(i + 3);
                i = s.IndexOf(",");
                // With no comma after it, the value runs to the end of the string, as happens for
                // a CN that is the last attribute.
                if (i > 0) s = s.Substring(0, i);
                return s;
            }

            i = certDataStr.IndexOf("O=");

            if (i >= 0)
            {
                s = certDataStr.Substring(i + 2);
                if (s[0] == '\"')
                {
                    s = s.Substring(1);
                    var x = s.IndexOf('"');
                    if (x >= 0) s = s.Substring(0, x);
                }
                else
                {
                    i = s.IndexOf(",");
                    if (i > 0) s = s.Substring(0, i);
                }

                return s;
            }

            return "Unknown";
        }

        public static string GetCertificateString(X509Certificate2 cert)
        {
            return GetCertificateString(cert.Subject);
        }

        /// <summary>
        /// When GetTrustedRootCert can build a trusted chain, returns "leaf / root" using the names
        /// GetCertificateString picks, for example "server1 / MeshRoot-1"; otherwise returns only
        /// the leaf name. A trusted self-signed certificate is its own root, so its name appears on
        /// both sides.
        /// </summary>
        public static string GetCertificateLongString(X509Certificate2 cert)
        {
            var name1 = GetCertificateString(cert.Subject);

            var cert2 = GetTrustedRootCert(cert);
            if (cert2 != null)
            {
                return string.Format("{0} / {1}", name1, GetCertificateString(cert2.Subject));
            }

            return name1;
        }

        /// <summary>
        /// Finds every occurrence of attrib= in the subject, searching the remainder again after
        /// each value, and returns the values in order. Each value stops at the next comma. For
        /// subject "CN=a, OU=x, OU=y" and attrib "OU" it returns ["x", "y"]. An empty array means
        /// the attribute is absent.
        /// </summary>
        public static string[] GetCertificateSubjectAttribute(string attrib, X509Certificate2 cert)
        {
            var certSubject = cert.Subject;
            var response = new ArrayList();
            var i = certSubject.IndexOf(attrib + "=");

            while (i >= 0)
            {
                // Cuts off everything up to and including "attrib=", so the next search cannot
                // find the same occurrence again.
                certSubject = certSubject.Substring(i + attrib.Length + 1);
                i = certSubject.IndexOf(",");
                if (i > 0)
                {
                    response.Add(certSubject.Substring(0, i));
                }
                else
                {
                    response.Add(certSubject);
                }

                i = certSubject.IndexOf(attrib + "=");
            }

            return (string[])response.ToArray(typeof(string));
        }

        /// <summary>
        /// Retrieve attribute from the certificate issuer.
        /// attrib = O / OU / CN
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string[] GetCertificateIssuerAttribute(string attribute, X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            // Splits the issuer on every comma, trims spaces, and keeps the parts whose attribute
            // name matches, ignoring case. For issuer "CN=MeshRoot-1, O=Mesh" and attribute "o"
            // the result is ["Mesh"]; no match gives an empty array.
            string[] issuerComponents = cert.Issuer.Split(',');
            return issuerComponents
                .Select(component => component.Trim())
                .Where(trimmedComponent => trimmedComponent.StartsWith($"{attribute}=", StringComparison.OrdinalIgnoreCase))
                .Select(trimmedComponent => trimmedComponent.Substring(attribute.Length + 1))
                .ToArray();
        }

        /// <summary>
        /// Return true if the EKU list contains the given EKU value.
        /// </summary>
        public static bool HasExtendedKeyUsageValue(X509Certificate2 cert, string ekuValue)
        {
            // Go over all extensions and get EKU extensions.
            var extensionsEnumerator = cert.Extensions.GetEnumerator();
            // Checks every extension, not only the first EKU extension. A certificate with no EKU
            // extension falls through to false.
            while (extensionsEnumerator.MoveNext())
            {
                X509Extension ext = extensionsEnumerator.Current;
                // The exact-type test matches because X509Certificate2.Extensions returns EKU
                // extensions as X509EnhancedKeyUsageExtension objects.
                if (ext.GetType() == typeof(X509EnhancedKeyUsageExtension))
                {
                    // For each EKU extension, go over all of the extension OIDs and see if we find the value.
                    OidEnumerator ekusEnumerator = ((X509EnhancedKeyUsageExtension)ext).EnhancedKeyUsages.GetEnumerator();
                    while (ekusEnumerator.MoveNext())
                    {
                        // Compares each usage OID's dotted value with ekuValue using a
                        // case-sensitive String.Compare; the first equal value ends the search.
                        if (String.Compare(ekusEnumerator.Current.Value, ekuValue) == 0)
                        {
                            // Found, stop here.
                            return true;
                        }
                    }
                }
            }

            return false; // Not found in EKU list.
        }

        /// <summary>
        /// Exports only the public DER encoding, so no private key reaches the PEM text. The base64
        /// is wrapped at 64 characters per CRLF line between the BEGIN and END markers. For a
        /// 1,000-character base64 string the loop writes 15 full lines (960 characters) and the
        /// last 40 characters go on the final line. A length that is an exact multiple of 64 ends
        /// with a full line and no empty one, because the loop runs only while more than 64
        /// characters remain.
        /// </summary>
        public static string CertToPem(X509Certificate2 certificate)
        {
            var b64String = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
            var certSb = new StringBuilder();
            certSb.Append("-----BEGIN CERTIFICATE-----\r\n");
            for (; b64String.Length > 64; b64String = b64String.Substring(64))
            {
                certSb.Append(b64String.Substring(0, 64)).Append("\r\n");
            }

            certSb.Append(b64String).Append("\r\n");
            certSb.Append("-----END CERTIFICATE-----\r\n");
            return certSb.ToString();

        }

        /// <summary>
        /// Issues a certificate signed by rootCertificate with the key usage and EKUs that match
        /// certType. Returns null if sigAlg is not SHA256, SHA384 or SHA512, if any exception is
        /// thrown, or if certType has no case (TlsClientLocal is handled, but an undefined value is
        /// not).
        /// </summary>
        public static X509Certificate2 IssueSignedCert(X509Certificate2 rootCertificate, string commonName, 
            string[] dnsNames, string orgName, string countryCode, int keysize, IssueCertType certType, SignatureAlgorithm sigAlg)
        {
            try
            {
                if (sigAlg != SignatureAlgorithm.SHA256 && sigAlg != SignatureAlgorithm.SHA384 && sigAlg != SignatureAlgorithm.SHA512) return null;
                var sigAlg2 = GetSignatureAlgorithmBouncyCastle(sigAlg);
                var ou = string.Empty;
                // Only these three types carry ORG_UNIT_NAME as their OU; every other type gets an
                // empty OU string.
                if (certType == IssueCertType.TlsConfig || certType == IssueCertType.AllPermissions || certType == IssueCertType.TlsSwitchbox)
                    ou = ORG_UNIT_NAME;
                // Every type is issued with an exportable, persisted key, so CertToStr and
                // AddCertificateInMachineStore can later export it to PFX.
                var keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

                switch (certType) // see https://msdn.microsoft.com/en-us/library/ff650651.aspx for OID's
                {
                    // The only CA issuance. It has no extended key usages (an empty array, not
                    // null), a key usage limited to signing certificates and CRLs, and true for
                    // the CA argument.
                    case IssueCertType.SubCA:
                        {
                            var eku = new Org.BouncyCastle.Asn1.X509.KeyPurposeID[] { };
                            // KeyUsage bits are distinct single flags, so adding them gives the
                            // same value as OR-ing them.
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.KeyCertSign + Org.BouncyCastle.Asn1.X509.KeyUsage.CrlSign);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                null, true, keysize);
                        }
                    // Server authentication only, with no extra OIDs.
                    case IssueCertType.TlsServer:
                        {
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPServerAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                null, false, keysize);
                        }
                    // Client authentication plus the remote-console OID, the same string as
                    // INTEL_AMT_REMOTE_CONSOLE_OID.
                    case IssueCertType.TlsClientRemote:
                        {
                            string[] amtEkuOid = { "2.16.840.1.113741.1.2.1" };
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                amtEkuOid, false, keysize);
                        }                        
                    // Same as TlsClientRemote except that it uses the local-console OID, which
                    // matches INTEL_AMT_LOCAL_CONSOLE_OID.
                    case IssueCertType.TlsClientLocal:
                        {
                            string[] amtEkuOid = { "2.16.840.1.113741.1.2.2" };
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                amtEkuOid, false, keysize);
                        }
                    // TlsConfig and TlsSwitchbox produce identical certificates apart from the
                    // names passed in. Both get server authentication plus the client-setup OID,
                    // which IsAmtActivationCert detects.
                    case IssueCertType.TlsConfig:
                    case IssueCertType.TlsSwitchbox:
                        {
                            string[] amtEkuOid = { "2.16.840.1.113741.1.2.3" };
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPServerAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                amtEkuOid, false, keysize);
                        }
                    // Carries all three OIDs and both server and client authentication, so one
                    // certificate covers every role in the cases above.
                    case IssueCertType.AllPermissions:
                        {
                            string[] amtEkuOid = { "2.16.840.1.113741.1.2.1", "2.16.840.1.113741.1.2.2", "2.16.840.1.113741.1.2.3" };
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPServerAuth, Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                amtEkuOid, false, keysize);
                        }
                    // Passes null rather than an empty array for the extended key usages, unlike
                    // SubCA.
                    case IssueCertType.Generic:
                        {
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, null, ku,
                                null, false, keysize);
                        }
                    // Both server and client authentication, as in AllPermissions, but without the
                    // extra OIDs.
                    case IssueCertType.MTLS:
                        {
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPServerAuth, Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            // Like the other leaf types, MTLS and TLSClient pass "false" for the
                            // CA argument.
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                null, false, keysize);
                        }
                    // Client authentication without any extra OID, as opposed to TlsClientRemote
                    // and TlsClientLocal.
                    case IssueCertType.TLSClient:
                        {
                            var eku = new[] { Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth };
                            var ku = new Org.BouncyCastle.Asn1.X509.KeyUsage(Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature + Org.BouncyCastle.Asn1.X509.KeyUsage.NonRepudiation + Org.BouncyCastle.Asn1.X509.KeyUsage.KeyEncipherment);
                            return CertificateGeneratorBC.IssueCertificate(rootCertificate, commonName, orgName, ou, countryCode, dnsNames, sigAlg2, keyStorageFlags, eku, ku,
                                null, false, keysize);
                        }

                }
            }
            catch
            {
                // Any exception from the generator is reported only as null, so callers cannot
                // tell a bad argument from a failed key generation.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Turns a bare base64 DER PKCS#10 request, the form CreateBase64Csr returns, into a
        /// BouncyCastle request; null or empty input gives null. PEM header lines are not stripped,
        /// so text with -----BEGIN lines makes Convert throw FormatException. Whitespace inside the
        /// base64 is ignored by the decoder.
        /// </summary>
        private static Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest DecodeCsrStr(string rawCsr)
        {
            if (string.IsNullOrEmpty(rawCsr))
                return null;

            var rawCsrChars = rawCsr.ToCharArray();
            var req = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(Convert.FromBase64CharArray(rawCsrChars, 0, rawCsrChars.Length));
            return req;
        }

        // Checks CSR for "Client CSR Settings"
        public static bool IsValidSettingsCsr(string rawCsr)
        {
            // A null or empty string reaches CertificateGeneratorBC as a null request, and
            // decoding errors propagate to the caller.
            var req = DecodeCsrStr(rawCsr);
            return CertificateGeneratorBC.IsValidSettingsCsr(req);
        }

        public static X509Certificate2 SignCertFromCsr(X509Certificate2 rootCert, string rawCsr)
        {
            // Decodes the CSR the same way as IsValidSettingsCsr and leaves all checking and
            // signing to CertificateGeneratorBC.
            var req = DecodeCsrStr(rawCsr);
            return CertificateGeneratorBC.SignCertificateFromCsr(rootCert, req);
        }

        /// <summary>
        /// Use AMTKeySize = 2048 for generating AMT certificates.
        /// </summary>
        public static string CreateBase64Csr(string domainName, string companyName, string division, string city, string state, string countryIso2Characters, string email,
            string[] SANs, int keySize, string[] extKeyUsages, out RSA privateRsaKey)
        {
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter keyPair;
            // If the generator gives no request or no key, the out key is null and the result is
            // an empty string rather than null. On success the private key becomes a .NET RSA
            // object and the request is returned as bare base64 DER, the form DecodeCsrStr,
            // SignCertFromCsr and CertMatchCSR accept.
            var req = CertificateGeneratorBC.GenerateCSR(domainName, companyName, division, city, state, countryIso2Characters, email, SANs, keySize, extKeyUsages, out keyPair);
            if (req == null || keyPair == null)
            {
                privateRsaKey = null;
                return string.Empty;
            }

            privateRsaKey = Org.BouncyCastle.Security.DotNetUtilities.ToRSA((keyPair as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters));
            return Convert.ToBase64String(req.GetEncoded());
        }

        public static bool CertMatchCSR(X509Certificate2 certificate, string rawCsr)
        {
            // Only decodes the CSR string, under the null and format rules of DecodeCsrStr; the
            // comparison itself is done by CertificateGeneratorBC.
            var req = DecodeCsrStr(rawCsr);
            return CertificateGeneratorBC.CertMatchCSR(certificate, req);
        }

        /// <summary>
        /// Get the trusted root of this certificate's chain, or null if no trusted chain can be built.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static X509Certificate2 GetTrustedRootCert(X509Certificate2 cert)
        {
            // Build the chain, will return true if we reach a trusted root, if not null will be returned
            // The first element in the chain will be the target certificate
            // The last element in the chain will be the trusted root certificate used to build the chain

            X509Certificate2 rootCertInTrustedStore = null;

            var ch = new X509Chain();
            // Revocation checking is switched off, so the result depends only on whether a chain
            // to a trusted root in the system stores can be built. An expired certificate still
            // makes Build return false.
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            var isTrustedCert = ch.Build(cert);
            if (isTrustedCert)
            {
                rootCertInTrustedStore = ch.ChainElements[ch.ChainElements.Count - 1].Certificate;
            }

            ch.Dispose();

            return rootCertInTrustedStore;
        }




        public static X509Certificate2 CreateSelfSignedCert(string commonName, string orgName, string orgUnitName, string countryCode, SignatureAlgorithm sigAlg, X509KeyStorageFlags keyStorageFlags, bool isCA, int keysize, bool bEMARoot = false, X509Certificate2 existingCert = null)
        {
            try
            {
                // Only SHA256, SHA384 and SHA512 are accepted. Any other value, and any exception,
                // gives null.
                if (sigAlg != SignatureAlgorithm.SHA256 && sigAlg != SignatureAlgorithm.SHA384 && sigAlg != SignatureAlgorithm.SHA512) return null;
                var sigAlg2 = GetSignatureAlgorithmBouncyCastle(sigAlg);
                // bEMARoot and existingCert are passed through unchanged; what they change is
                // decided inside CertificateGeneratorBC.GenerateSelfSignedCert.
                return CertificateGeneratorBC.GenerateSelfSignedCert(commonName, orgName, orgUnitName, countryCode, sigAlg2, keyStorageFlags, isCA, keysize, bEMARoot, existingCert);
            }
            catch
            {
                return null;
            }
        }

        private static CertificateGeneratorBC.SignatureAlgorithm GetSignatureAlgorithmBouncyCastle(SignatureAlgorithm sigAlg)
        {
            // Maps the enum one-to-one onto the generator's RSA signature names; for example,
            // SHA384 becomes SHA384WithRSA.
            if (sigAlg == SignatureAlgorithm.SHA256)
            {
                return CertificateGeneratorBC.SignatureAlgorithm.SHA256WithRSA;
            }
            if (sigAlg == SignatureAlgorithm.SHA384)
            {
                return CertificateGeneratorBC.SignatureAlgorithm.SHA384WithRSA;
            }
            // Every other value maps to SHA512. Callers check the value first, so only SHA512
            // reaches this line.
            return CertificateGeneratorBC.SignatureAlgorithm.SHA512WithRSA;
        }

        /// <summary>
        /// Parses the string CertToStr writes. One part (no carriage return) is a DER certificate
        /// without a key. Two parts are a base64 PFX and its password, loaded as exportable and, if
        /// useMachineKeySet is set, into the machine key set rather than the default key set. Null
        /// input, or three or more parts, gives null, while bad base64, a wrong password or corrupt
        /// data throw. Example: "MIIB...\rp4ss" splits into the PFX and the password p4ss.
        /// </summary>
        public static X509Certificate2 StrToCertWithException(string str, bool useMachineKeySet)
        {
            if (str == null) return null;
            var filedata = str.Split('\r');
            if (filedata.Length == 1)
            {
                return new X509Certificate2(Convert.FromBase64String(filedata[0]));
            }
            if (filedata.Length != 2) return null;
            return useMachineKeySet ? 
                new X509Certificate2(Convert.FromBase64String(filedata[0]), filedata[1], X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable) : 
                new X509Certificate2(Convert.FromBase64String(filedata[0]), filedata[1], X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Drops everything from the last hyphen on, so "MeshRoot-1234" becomes "MeshRoot" and
        /// "a-b-c" becomes "a-b". A name without a hyphen comes back unchanged.
        /// </summary>
        public static string GetStrippedCertificateRootName(string name)
        {
            var n = name.LastIndexOf('-');
            var stipedName = name;
            if (n > -1)
            {
                stipedName = name.Remove(name.LastIndexOf('-'));
            }
            return stipedName;
        }


        /// <summary>
        /// Serialises a certificate into the form StrToCertWithException reads back. With a private
        /// key, it exports a PFX protected by certPass, or by a freshly generated password when
        /// certPass is null or whitespace, and appends a carriage return and that password. Without
        /// a key, it exports plain DER and returns only the base64. The password must not contain a
        /// carriage return, or the reader sees three parts and returns null.
        /// </summary>
        public static string CertToStr(X509Certificate2 certificate, string certPass = null)
        {
            var passwordGenerator = new RandomStringGenerator();
            byte[] certToFileData;
            // NetworkCredential only holds the password string. Its Password stays null on the
            // no-key path, which selects the shorter output at the end.
            var networkCredential = new NetworkCredential();

            if (certificate.HasPrivateKey)
            {
                networkCredential.Password = String.IsNullOrWhiteSpace(certPass) ? passwordGenerator.GenerateAmtRandomPassword() : certPass;
                certToFileData = certificate.Export(X509ContentType.Pfx, networkCredential.Password);
            }
            else
            {
                certToFileData = certificate.Export(X509ContentType.Cert);
            }

            if (certToFileData == null) return null;
            if (networkCredential.Password == null)
                return Convert.ToBase64String(certToFileData);
            return Convert.ToBase64String(certToFileData) + "\r" + networkCredential.Password;
        }

        /// <summary>
        /// Returns the multi-line display text (Format(true)) of the first extension whose OID
        /// friendly name equals property exactly, or an empty string if none matches. The
        /// key-identifier methods below parse this display text.
        /// </summary>
        private static string GetExtensionProperty(string property, X509Certificate2 cert)
        {
            var certExtensionList = cert.Extensions.GetEnumerator();
            while (certExtensionList.MoveNext())
            {
                var extension = certExtensionList.Current;
                if (string.Equals(extension.Oid.FriendlyName, property))
                {
                    return new AsnEncodedData(extension.Oid, extension.RawData).Format(true);
                }
            }

            return string.Empty;
        }

        public static string GetSubjectKeyIdentifierFromCert(X509Certificate2 cert)
        {
            // Removes line breaks and upper-cases the text, giving an empty string when the
            // extension is absent. The result is compared as plain text with
            // GetAuthorityKeyIdentifierFromCert's output.
            return GetExtensionProperty("Subject Key Identifier", cert).Replace("\r\n", "").ToUpper();
        }

        public static string GetAuthorityKeyIdentifierFromCert(X509Certificate2 cert)
        {
            // Upper-cases the formatted text, drops line feeds and splits on carriage returns, so
            // each display line is tested for a KEYID= prefix. The upper-casing is why the prefix
            // is written in capitals. The text after the prefix on the first such line is
            // returned; without the extension or a key-ID line the result is empty.
            var authority = GetExtensionProperty("Authority Key Identifier", cert).ToUpper().Replace("\n", "").Split('\r');
            foreach (var authorityKey in authority)
            {
                if (authorityKey.StartsWith("KEYID="))
                {
                    return authorityKey.Replace("KEYID=", "");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// self-signed when subjectKeyIdentifier == authorityKeyIdentifier
        /// https://security.stackexchange.com/questions/177422/are-subjectkeyidentifier-and-authoritykeyidentifire-needed-for-self-signed-certi/214581#214581
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static bool IsSelfSignedCert(X509Certificate2 cert)
        {
            // A certificate carrying neither extension compares empty with empty and is reported
            // as self-signed. One with a subject key identifier but no authority key identifier is
            // not.
            return GetSubjectKeyIdentifierFromCert(cert).Equals(GetAuthorityKeyIdentifierFromCert(cert));
        }

        /// <summary>
        /// Follows authority key identifiers from cert through certs, at each step picking the
        /// first listed certificate whose subject key identifier equals the current one's authority
        /// key identifier. The walk stops after adding a self-signed certificate, a certificate
        /// with no authority key identifier, or one whose issuer is not in certs. The list
        /// therefore always starts with cert and may end short of a root. Example: leaf L (AKI X),
        /// intermediate I (SKI X, AKI Y) and root R (SKI Y, AKI Y) give [L, I, R].
        /// </summary>
        public static List<X509Certificate2> GetChainOfTrustFromCertList(X509Certificate2 cert, List<X509Certificate2> certs)
        {
            var chain = new List<X509Certificate2>();
            // Subject key identifiers are computed once, up front, rather than on every step of
            // the loop.
            var subjectKeyIdentifierOfCerts = certs.Select(c => new Tuple<string, X509Certificate2>(GetSubjectKeyIdentifierFromCert(c), c)).ToList();

            var singleCert = cert;
            while (true)
            {
                chain.Add(singleCert);
                if (IsSelfSignedCert(singleCert))
                {
                    break;
                }

                var authorityKey = GetAuthorityKeyIdentifierFromCert(singleCert);
                if (string.IsNullOrEmpty(authorityKey))
                {
                    break;
                }

                var certSubjectIdentified = subjectKeyIdentifierOfCerts.Find(x => x.Item1 == authorityKey);
                if (certSubjectIdentified == null)
                {
                    break;
                }

                singleCert = certSubjectIdentified.Item2;
            }
            return chain;
        }

        #endregion

        #region CSR Generate

        /// <summary>
        /// Optionally add items to the extras dictionary if you want the common-name fields to really work properly.
        /// RFC2818 states that the common-name should at least match one DNS-name entry at the end of the cert.
        /// Please also optionally enter at least one alternative name in the extras-dictionary.
        /// </summary>
        /// <param name="distinguishedName">The certificate's distinguished name</param>
        /// <param name="extras">Any key-value pairs of common items needed to populate the alternative names extension. Such as Distinguished-name, Hostname, FQDN, ...</param>
        /// <param name="templateName">Most common template name is WebServer. This is a pre-defined template, so no need to please it in publish and sign to CA.</param>
        /// <param name="designatedSubject"></param>
        /// <param name="publicKey">If this parameter is null, then the system will generate a new private-public-key pair and add it to the system, otherwise it will use the passed in public key.</param>
        /// <param name="addAlternativeNames"></param>
        /// <returns></returns>
        public string GenerateNullCsr(string distinguishedName, Dictionary<IEEE8021xSettings.CommonNameTypes, string> extras, string templateName, IEEE8021xSettings.CommonNameTypes designatedSubject, byte[] publicKey = null, bool addAlternativeNames = true)
        {
            IX509CertificateRequestPkcs10 pkcs10;
            // Both branches create the same COM request class and then take its innermost PKCS#10
            // request, which is the object whose Subject and X509Extensions are edited below. Only
            // the initialisation differs: from the template alone, or from the template plus the
            // supplied public key.
            if (publicKey == null)
            {
                var objRequestInit = (IX509CertificateRequestPkcs10)Activator.CreateInstance(Type.GetTypeFromProgID("X509Enrollment.CX509CertificateRequestPkcs10"));
               
                objRequestInit.InitializeFromTemplateName(X509CertificateEnrollmentContext.ContextUser, templateName);
                pkcs10 = (IX509CertificateRequestPkcs10)objRequestInit.GetInnerRequest(InnerRequestLevel.LevelInnermost);
            }
            else
            {
                var objRequestInit = (IX509CertificateRequestPkcs10)Activator.CreateInstance(Type.GetTypeFromProgID("X509Enrollment.CX509CertificateRequestPkcs10"));
                var key = GetKeyObjectFromPublicKey(publicKey);
                objRequestInit.InitializeFromPublicKey(X509CertificateEnrollmentContext.ContextUser, key, templateName);
                pkcs10 = (IX509CertificateRequestPkcs10) objRequestInit.GetInnerRequest(InnerRequestLevel.LevelInnermost);
            }

            // The subject comes from the designatedSubject entry, so that key must be present in
            // extras (or distinguishedName must be set, for DistinguishedName), otherwise
            // GetX500DistinguishedName throws.
            pkcs10.Subject = GetX500DistinguishedName(designatedSubject, distinguishedName, extras);

            // The common names are added before the seven AMT service names, so the extension
            // lists them in that order.
            if (addAlternativeNames)
            {
                var objAlternativeNames = (CAlternativeNames) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2014-217D-11DA-B2A4-000E7BBB2B09")));

                AddCommonAlternativeNames(extras, objAlternativeNames);

                AddSpnAlternativeNames(extras, objAlternativeNames);

                var objExtensionAlternativeName = (CX509ExtensionAlternativeNames) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2015-217D-11DA-B2A4-000E7BBB2B09")));
                // InitializeEncode turns the filled name collection into the encoded
                // subject-alternative-name extension, which is then added to the request.
                objExtensionAlternativeName.InitializeEncode(objAlternativeNames);

                pkcs10.X509Extensions.Add((CX509Extension) objExtensionAlternativeName);
            }

            // Encode must run after all the edits so that the base64 string read through the
            // indexer includes the subject and extensions set above.
            pkcs10.Encode();
            var literalString = pkcs10[EncodingType.XCN_CRYPT_STRING_BASE64];

            return literalString;
        }

        /// <summary>
        /// Wraps DER public-key bytes as a CertEnroll public-key object, first reading them as an
        /// encoded public key info structure. If that throws for any reason, the same bytes are
        /// re-read as a key with an explicit RSA algorithm identifier, so the fallback only suits
        /// RSA keys.
        /// </summary>
        private CX509PublicKey GetKeyObjectFromPublicKey(byte[] publicKey)
        {
            var key = (CX509PublicKey) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E200B-217D-11DA-B2A4-000E7BBB2B09")));
            var keystoString = Convert.ToBase64String(publicKey);
            try
            {
                key.InitializeFromEncodedPublicKeyInfo(keystoString, EncodingType.XCN_CRYPT_STRING_BASE64);
            }
            catch (Exception)
            {
                /* Win7 version of InitializeFromEncodedPublicKeyInfo has an 8192 bit maximum*/
                var algorithmId = (CObjectId) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2000-217D-11DA-B2A4-000E7BBB2B09")));
                algorithmId.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID, ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "RSA");
                key.Initialize(algorithmId, keystoString, null, EncodingType.XCN_CRYPT_STRING_BASE64);
            }
            return key;
        }

        private void AddCommonAlternativeNames(Dictionary<IEEE8021xSettings.CommonNameTypes, string> commonNames, CAlternativeNames objAlternativeNames)
        {
            var idn = new IdnMapping();
            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.DistinguishedName))  // preferred format / do not change encoding 
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_URL, LDAPPathPrefix + Uri.EscapeDataString(commonNames[IEEE8021xSettings.CommonNameTypes.DistinguishedName]));
                objAlternativeNames.Add(objAlternativeName);
            }

            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.DNSFQDN))
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                // GetAscii throws ArgumentException for an empty or invalid label, which stops the
                // whole request.
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, idn.GetAscii(commonNames[IEEE8021xSettings.CommonNameTypes.DNSFQDN]));
                objAlternativeNames.Add(objAlternativeName);
            }

            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.Hostname))
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, idn.GetAscii(commonNames[IEEE8021xSettings.CommonNameTypes.Hostname]));
                objAlternativeNames.Add(objAlternativeName);
            }

            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.SAMAccountName))
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, idn.GetAscii(commonNames[IEEE8021xSettings.CommonNameTypes.SAMAccountName]));
                objAlternativeNames.Add(objAlternativeName);
            }

            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.UUID))
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.UUID]); // do not puny encode uuid
                objAlternativeNames.Add(objAlternativeName);
            }

            if (commonNames.ContainsKey(IEEE8021xSettings.CommonNameTypes.UserPrincipalName))
            {
                var objAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
                objAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.UserPrincipalName]);
                objAlternativeNames.Add(objAlternativeName);
            }
        }

        /// <summary>
        /// Adds seven principal-name entries, one each for the AMTHTTP, AMTHTTPS, AMTRMCP,
        /// AMTSecureRMCP, AMTTCPRedirect, AMTTLSRedirect and AMTVNCKVM keys, always in that order.
        /// Each key is read with the indexer, so all seven must be present in commonNames whenever
        /// alternative names are requested, or a KeyNotFoundException ends the request.
        /// </summary>
        private void AddSpnAlternativeNames(Dictionary<IEEE8021xSettings.CommonNameTypes, string> commonNames, CAlternativeNames objAlternativeNames)
        {
            var objAmtHttpSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtHttpSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTHTTP]);
            objAlternativeNames.Add(objAmtHttpSpnAlternativeName);

            var objAmtHttpsSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtHttpsSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTHTTPS]);
            objAlternativeNames.Add(objAmtHttpsSpnAlternativeName);

            var objAmtRmcpSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtRmcpSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTRMCP]);
            objAlternativeNames.Add(objAmtRmcpSpnAlternativeName);

            var objAmtSecureRmcpSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtSecureRmcpSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTSecureRMCP]);
            objAlternativeNames.Add(objAmtSecureRmcpSpnAlternativeName);

            var objAmtTcpRedirectSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtTcpRedirectSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTTCPRedirect]);
            objAlternativeNames.Add(objAmtTcpRedirectSpnAlternativeName);

            var objAmtTlsRedirectSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtTlsRedirectSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTTLSRedirect]);
            objAlternativeNames.Add(objAmtTlsRedirectSpnAlternativeName);

            var objAmtVncKvmSpnAlternativeName = (CAlternativeName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")));
            objAmtVncKvmSpnAlternativeName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME, commonNames[IEEE8021xSettings.CommonNameTypes.AMTVNCKVM]);
            objAlternativeNames.Add(objAmtVncKvmSpnAlternativeName);
        }

        /// <summary>
        /// Encodes the subject. The DistinguishedName choice passes distinguishedName through as a
        /// full DN with comma separators. The other five choices build CN= plus the matching
        /// commonNames value with no flags; for example, Hostname pc1 gives CN=pc1. The chosen key
        /// must exist in commonNames, and any other designatedSubject value, such as one of the AMT
        /// service names, throws ArgumentOutOfRangeException.
        /// </summary>
        private CX500DistinguishedName GetX500DistinguishedName(IEEE8021xSettings.CommonNameTypes designatedSubject, string distinguishedName, Dictionary<IEEE8021xSettings.CommonNameTypes, string> commonNames)
        {
            var objCertificateDistinguishedName = (CX500DistinguishedName) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("884E2003-217D-11DA-B2A4-000E7BBB2B09")));

            switch (designatedSubject)
            {
                case IEEE8021xSettings.CommonNameTypes.DistinguishedName:
                    objCertificateDistinguishedName.Encode(distinguishedName, X500NameFlags.XCN_CERT_NAME_STR_COMMA_FLAG);
                    break;
                case IEEE8021xSettings.CommonNameTypes.DNSFQDN:
                    objCertificateDistinguishedName.Encode("CN=" + commonNames[IEEE8021xSettings.CommonNameTypes.DNSFQDN], X500NameFlags.XCN_CERT_NAME_STR_NONE);
                    break;
                case IEEE8021xSettings.CommonNameTypes.Hostname:
                    objCertificateDistinguishedName.Encode("CN=" + commonNames[IEEE8021xSettings.CommonNameTypes.Hostname], X500NameFlags.XCN_CERT_NAME_STR_NONE);
                    break;
                case IEEE8021xSettings.CommonNameTypes.UserPrincipalName:
                    objCertificateDistinguishedName.Encode("CN=" + commonNames[IEEE8021xSettings.CommonNameTypes.UserPrincipalName], X500NameFlags.XCN_CERT_NAME_STR_NONE);
                    break;
                case IEEE8021xSettings.CommonNameTypes.SAMAccountName:
                    objCertificateDistinguishedName.Encode("CN=" + commonNames[IEEE8021xSettings.CommonNameTypes.SAMAccountName], X500NameFlags.XCN_CERT_NAME_STR_NONE);
                    break;
                case IEEE8021xSettings.CommonNameTypes.UUID:
                    objCertificateDistinguishedName.Encode("CN=" + commonNames[IEEE8021xSettings.CommonNameTypes.UUID], X500NameFlags.XCN_CERT_NAME_STR_NONE);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(designatedSubject), designatedSubject, null);
            }

            return objCertificateDistinguishedName;
        }

        #endregion

        #region CRL operations
        public static byte[] CreateCrl(X509Certificate2 rootcert)
        {
            try
            {

                // Builds a version-2 CRL with no entries, issued under the root's issuer name (the
                // same as its subject for a self-signed root) and signed SHA384withRSA with the
                // root's private key, so rootcert must carry an RSA private key. A non-critical
                // authority key identifier taken from the root identifies the signing key. No
                // next-update time is set, and any exception is rethrown unchanged.
                var rootcerBc = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(rootcert);
                var signatureFactory = new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA384withRSA", Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(rootcert.PrivateKey).Private);

                var crlGenerator = new Org.BouncyCastle.X509.X509V2CrlGenerator();
                crlGenerator.SetIssuerDN(rootcerBc.IssuerDN);
                crlGenerator.SetThisUpdate(DateTime.Now);
                crlGenerator.AddExtension(
                    Org.BouncyCastle.Asn1.X509.X509Extensions.AuthorityKeyIdentifier, false,
                    new Org.BouncyCastle.X509.Extension.AuthorityKeyIdentifierStructure(rootcerBc));

                var x509Crl = crlGenerator.Generate(signatureFactory);
                var bytes = x509Crl.GetEncoded();

                return bytes;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static byte[] AddCrlEnrty(X509Certificate2 rootcert, string serialNumber, int reasonCode)
        {
            try
            {
                // The stored list is read through MeshDatabase.GetCrl, and a missing list throws.
                var crlbytes = MeshDatabase.GetCrl();

                if (crlbytes == null)
                {
                    throw new Exception("Database returned null, there is no entry for crl in the database.");
                }

                var x509crl = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(crlbytes);

                var rootcerBc = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(rootcert);
                // Produces a new CRL holding every entry of the stored CRL plus one for
                // serialNumber, re-signed with the root's key and stamped with the current UTC
                // time. The result is only returned, so the caller must save it for the entry to
                // be seen later.
                var signatureFactory = new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA384withRSA", Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(rootcert.PrivateKey).Private);

                var crlGenerator = new Org.BouncyCastle.X509.X509V2CrlGenerator();
                crlGenerator.SetIssuerDN(rootcerBc.IssuerDN);
                crlGenerator.SetThisUpdate(DateTime.UtcNow);
                crlGenerator.AddExtension(
                    Org.BouncyCastle.Asn1.X509.X509Extensions.AuthorityKeyIdentifier, false,
                    new Org.BouncyCastle.X509.Extension.AuthorityKeyIdentifierStructure(rootcerBc));

                // AddCrl copies the existing revoked entries into the generator; without it the
                // new list would contain only the entry added next.
                crlGenerator.AddCrl(x509crl);

                // serialNumber is parsed as hexadecimal, so "0A1B" is serial 2587. The entry's
                // revocation date is the current UTC time, and reasonCode is written as its CRL
                // reason.
                crlGenerator.AddCrlEntry(new Org.BouncyCastle.Math.BigInteger(serialNumber , 16) , DateTime.UtcNow,
                    reasonCode);

                var newCrl = crlGenerator.Generate(signatureFactory);

                return newCrl.GetEncoded();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool IsRevoked(byte[] crlBytes, X509Certificate2 certificate)
        {
            // A null CRL counts as not revoked, so a missing list never blocks a certificate here.
            // GetCertificateStatusWithCRL checks for null first and reports NoCRL instead. Parsing
            // errors in crlBytes throw.
            if (crlBytes == null)
            {
                return false;
            }

            var x509Crl = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(crlBytes);

            var bouncyCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate);

            return x509Crl.IsRevoked(bouncyCert);
        }

        public byte[] GetCrl()
        {
            return _databaseWrapper.GetCrl();
        }

        public void CheckSettingsCertificateIsValid(byte[] crl)
        {
            // Throws when the settings certificate is on the given CRL. A null CRL passes, because
            // IsRevoked treats it as not revoked.
            var certificate = _emaSettings.GetSettingsCertificate();
            if (IsRevoked(crl, certificate))
            {
                throw new Exception("Settings Certificate is revoked");
            }
        }
        #endregion

        #region Certificate machine key store operations
        /// <summary>
        /// Result of the machine-store methods. code tells which step failed, and message carries
        /// the exception text when one was recorded.
        /// </summary>
        public struct CertificateInMachineStoreError
        {
            public string message;

            public enum EnumCertificateInMachineStoreError
            {
                NoError = 0,
                NoCert = 1,
                NoPrivateKey = 2,
                ExportException = 3,
                AddToStoreException = 4,
                GrantPermissionException = 5,
                RemoveFromStoreException = 6,
                IISDefaultAppPoolAccountNotReady = 7,
            }

            public EnumCertificateInMachineStoreError code;

        }

        /// <summary>
        /// Adds certificate to machine key store. 
        /// </summary>
        /// <param name="cert">Certificate to add to machine key store</param>
        /// <param name="addIISAccount">Grant IIS App account</param>
        /// <param name="checkPrivatekey">Require and grant access to the private key or not</param>
        /// <returns></returns>
        public static CertificateInMachineStoreError AddCertificateInMachineStore(X509Certificate2 cert, bool addIISAccount, bool checkPrivatekey = true)
        {
            // Copies the certificate into the LocalMachine My store and, when checkPrivatekey is
            // set, grants key access. The copy is made by exporting to PFX and re-importing with
            // MachineKeySet and PersistKeySet, so the private key lands in a persistent machine
            // key container that the access rules below can be applied to. Each stage returns its
            // own error code.
            var ret = new CertificateInMachineStoreError
            {
                message = String.Empty,
                code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError
            };

            if (cert == null)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoCert;
                return ret;
            }

            // A missing key is rejected only when checkPrivatekey is true, which lets
            // SaveCertificateInMachineStore pass public-only copies.
            if (!cert.HasPrivateKey & checkPrivatekey)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoPrivateKey;
                return ret;
            }


            X509Certificate2 cert2;
            try
            {
                var randomGenerator = new RandomStringGenerator();
                // The random 20-character password exists only for this export and re-import and
                // is not kept.
                var password = randomGenerator.GenerateRandomString(20, false);
                var certData = cert.Export(X509ContentType.Pfx, password);
                cert2 = new X509Certificate2(certData, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception e)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.ExportException;
                ret.message = e.ToString();
                return ret;
            }


            try
            {
                using (var certStore = new X509Store("My", StoreLocation.LocalMachine))
                {
                    certStore.Open(OpenFlags.ReadWrite);
                    certStore.Add(cert2);
                    certStore.Close();
                }
            }
            catch (Exception e)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.AddToStoreException;
                ret.message = e.ToString();
                return ret;
            }

            // Without checkPrivatekey no access rules are touched, which is the path
            // SaveCertificateInMachineStore takes for public-only copies.
            if (!checkPrivatekey)
            {
                return ret;
            }

            try
            {
                // Only keys held by the CryptoAPI RSA provider are handled. Any other key type
                // leaves rsa null, and the method returns NoError without changing access.
                var rsa = cert2.PrivateKey as RSACryptoServiceProvider;
                if (rsa != null)
                {
                    // The CspParameters name the same container with UseExistingKey, so no new key
                    // is created, and they start from the container's current security so existing
                    // rules are kept.
                    var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
                    {
                        Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                        CryptoKeySecurity = rsa.CspKeyContainerInfo.CryptoKeySecurity
                    };

                    //admin account to access
                    IdentityReference account = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                    // Rules are added to the security object taken from the container; they take
                    // effect only when the provider is opened below.
                    cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(account, CryptoKeyRights.FullControl, AccessControlType.Allow));

                    //system account to access
                    IdentityReference account2 = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(account2, CryptoKeyRights.FullControl, AccessControlType.Allow));


                    if (addIISAccount)
                    {
                        //IIS to access
                        try
                        {
                            cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(IISDefaultAppPool, CryptoKeyRights.GenericRead, AccessControlType.Allow));
                        }
                        catch
                        {
                            // Only the code is set and the remaining steps still run, so the
                            // caller sees this value unless the later step fails and overwrites it
                            // with GrantPermissionException.
                            ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.IISDefaultAppPoolAccountNotReady;
                        }
                    }

                    // Opening a provider with CryptoKeySecurity set writes the updated rules to
                    // the key container. The provider is disposed at once because nothing else is
                    // needed from it.
                    using (new RSACryptoServiceProvider(cspParameters))
                    {
                        //nothing needs to be here
                    }
                }
            }
            catch (Exception e)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.GrantPermissionException;
                ret.message = e.ToString();
                return ret;
            }

            return ret;
        }

        public void AddCertificateToRootStore(X509Certificate2 certificate)
        {
            // Adds the certificate to the LocalMachine trusted root store, which needs
            // administrative rights; exceptions are not caught.
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
            }
        }

        /// <summary>
        /// cert is null when nothing matched or an exception occurred; message is set only in the
        /// exception case.
        /// </summary>
        public struct GetCertificateFromStoreReturn
        {
            public string message;
            public X509Certificate2 cert;
        }

        /// <summary>
        /// Returns the first LocalMachine My certificate whose name, as GetCertificateString
        /// extracts it, starts with startingCertName, ignoring case. When several match, store
        /// enumeration order decides which one is returned. Errors while opening or reading the
        /// store end up as message text with a null cert.
        /// </summary>
        public static GetCertificateFromStoreReturn GetCertificateFromMachineStore(string startingCertName)
        {
            var ret = new GetCertificateFromStoreReturn
            {
                message = String.Empty,
                cert = null
            };

            try
            {   
                // A static method has no instance, so it builds one with the default settings and
                // database wrapper just to call the instance search.
                var certOperations = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
                var certs = certOperations.GetCertsStartingWithPrefix(startingCertName);
                if (certs.Count > 0)
                {
                    ret.cert = certs[0];
                }

            }
            catch (Exception e)
            {
                ret.cert = null;
                ret.message = e.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Compares the CN, or the O value when there is no CN, or "Unknown" otherwise, using a
        /// current-culture prefix test that ignores case. An empty prefix therefore matches every
        /// certificate in the store.
        /// </summary>
        public List<X509Certificate2> GetCertsStartingWithPrefix(string startingCertName)
        {
            var certsFound = new List<X509Certificate2>();
            using (var store = new X509Store("My", StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                var storeEnumerator = store.Certificates.GetEnumerator();
                while (storeEnumerator.MoveNext())
                {
                    var certInStore = storeEnumerator.Current;
                    var certInStoreCommonName = GetCertificateString(certInStore.Subject);

                    if (certInStoreCommonName.StartsWith(startingCertName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        certsFound.Add(certInStore);
                    }
                }
                store.Close();
            }

            return certsFound;
        }

        /// <summary>
        /// Removes every LocalMachine My certificate whose name starts with
        /// RootCertCommonNamePrefix. This also catches names such as MeshRootCert, but not
        /// MeshAmtActivateRoot. Matches are gathered during enumeration and removed in a second
        /// loop, so the store changes only after the enumeration has finished.
        /// </summary>
        public CertificateInMachineStoreError RemoveEmaRootCertificatesFromMachineStore()
        {

            var ret = new CertificateInMachineStoreError
            {
                message = String.Empty,
                code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError
            };

            try
            {

                using (var certStore = new X509Store("My", StoreLocation.LocalMachine))
                {
                    certStore.Open(OpenFlags.ReadWrite);

                    var certsToRemove = new ArrayList();
                    var storeEnumerator = certStore.Certificates.GetEnumerator();
                    while (storeEnumerator.MoveNext())
                    {
                        var certInStore = storeEnumerator.Current;
                        var certInStoreCommonName = GetCertificateString(certInStore.Subject);

                        if (certInStoreCommonName.StartsWith(CertificateOperations.RootCertCommonNamePrefix,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            certsToRemove.Add(certInStore);
                        }
                    }

                    foreach (X509Certificate2 cert in certsToRemove)
                    {
                        certStore.Remove(cert);
                    }

                    certStore.Close();
                }
            }
            catch (Exception e)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.RemoveFromStoreException;
                ret.message = e.ToString();
                return ret;
            }

            return ret;
        }




        /// <summary>
        /// A null certificate gives NoCert, and any store error gives RemoveFromStoreException with
        /// the exception text.
        /// </summary>
        public CertificateInMachineStoreError RemoveCertificateFromMachineStore(X509Certificate2 cert)
        {
            var ret = new CertificateInMachineStoreError
            {
                message = String.Empty,
                code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError
            };

            if (cert == null)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoCert;
                return ret;
            }
            try
            {
                using (var certStore = new X509Store("My", StoreLocation.LocalMachine))
                {
                    certStore.Open(OpenFlags.ReadWrite);
                    certStore.Remove(cert);
                    certStore.Close();
                }

                return ret;
            }
            catch (Exception e)
            {
                ret.code = CertificateInMachineStoreError.EnumCertificateInMachineStoreError.RemoveFromStoreException;
                ret.message = e.ToString();
                return ret;
            }
        }

        /// <summary>
        /// A null certificate is ignored; store errors propagate to the caller.
        /// </summary>
        public void RemoveCertificateFromRootStore(X509Certificate2 certificate)
        {
            if (certificate == null)
                return;
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
                store.Close();
            }
        }

        /// <summary>
        /// Find root certificates in local machine trusted root store
        /// </summary>
        /// <returns>List of root certificates found in local machine trusted root store</returns>
        public List<X509Certificate2> FindEmaRootCertificatesFromLocalMachineTrustedRootStore()
        {
            var rootCertificates = new List<X509Certificate2>();
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                var storeEnumerator = store.Certificates.GetEnumerator();
                while (storeEnumerator.MoveNext())
                {
                    var certInStore = storeEnumerator.Current;
                    var certInStoreCommonName = GetCertificateString(certInStore.Subject);

                    // Requires the hyphen, so MeshRoot-1 matches and MeshRootCert does not, unlike
                    // the prefix test in RemoveEmaRootCertificatesFromMachineStore.
                    if (certInStoreCommonName.StartsWith("MeshRoot-", StringComparison.CurrentCultureIgnoreCase))
                    {
                        rootCertificates.Add(certInStore);
                    }
                }
                store.Close();
            }
            return rootCertificates;
        }

        public X509Certificate2 GetX509Certificate2FromMachineStore(string commonName)
        {
            // A null or empty name falls back to the MeshSettingsCertificate prefix. Any error
            // shows only as null, because only the cert part of the result is returned.
            if (string.IsNullOrEmpty(commonName))
            {
                commonName = "MeshSettingsCertificate";
            }
            return GetCertificateFromMachineStore(commonName).cert;
        }

        /// <summary>
        /// Searches LocalMachine My for a thumbprint equal to the argument, ignoring case, so the
        /// argument must be the bare hex form without spaces. The first match wins, and errors come
        /// back as message text.
        /// </summary>
        public GetCertificateFromStoreReturn GetX509Certificate2FromMachineStoreUsingThumbprint(string thumbprint)
        {
            var ret = new GetCertificateFromStoreReturn
            {
                message = String.Empty,
                cert = null,
            };

            try
            {

                using (var store = new X509Store("My", StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var storeEnumerator = store.Certificates.GetEnumerator();
                    while (storeEnumerator.MoveNext())
                    {
                        var certInStore = storeEnumerator.Current;
                        if (certInStore.Thumbprint != null &&
                            certInStore.Thumbprint.Equals(thumbprint, StringComparison.CurrentCultureIgnoreCase))
                        {
                            ret.cert = certInStore;
                            break;
                        }
                    }
                    store.Close();
                }

            }
            catch (Exception e)
            {
                ret.cert = null;
                ret.message = e.ToString();
            }

            return ret;
        }

        public X509Certificate2 GetCertificateFromRootStoreByThumbprint(string thumbprint)
        {
            X509Certificate2 certificate = null;
            // new X509Store(StoreName.Root) opens the current user's root store. Find is called
            // with validOnly false, so expired or untrusted matches are still returned. The first
            // match is used, and null comes back when there is none.
            using (var store = new X509Store(StoreName.Root))
            {
                store.Open(OpenFlags.ReadOnly);
                var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                store.Close();
                if (collection.Count == 0) return null;
                certificate = collection[0];
            }
            return certificate;
        }

        /// <summary>
        /// Result of FixEMACertificateACLInMachineStore, shaped like CertificateInMachineStoreError
        /// but with only the codes that method can set.
        /// </summary>
        public struct FixEMACertificateACLInMachineStoreError
        {
            public string message;

            public enum EnumFixEMACertificateACLInMachineStoreError
            {
                NoError = 0,
                NoCert = 1,
                NoPrivateKey = 2,
                GrantPermissionException = 3,
            }

            public EnumFixEMACertificateACLInMachineStoreError code;

        }

        /// <summary>
        /// Rewrites the access rules on the certificate's existing private key container. Explicit
        /// rules for the Everyone SID are removed, then Administrators and LocalSystem get full
        /// control and, if asked, the IIS account gets read access. As in
        /// AddCertificateInMachineStore, only CryptoAPI RSA keys are changed, and other key types
        /// return NoError untouched. A failure to add the IIS rule is ignored here, whereas
        /// AddCertificateInMachineStore reports it.
        /// </summary>
        public static FixEMACertificateACLInMachineStoreError FixEMACertificateACLInMachineStore(X509Certificate2 cert, bool addIISAccount)
        {
            var ret = new FixEMACertificateACLInMachineStoreError
            {
                message = String.Empty,
                code = FixEMACertificateACLInMachineStoreError.EnumFixEMACertificateACLInMachineStoreError.NoError
            };

            if (cert == null)
            {
                ret.code = FixEMACertificateACLInMachineStoreError.EnumFixEMACertificateACLInMachineStoreError.NoCert;
                return ret;
            }

            if (!cert.HasPrivateKey)
            {
                ret.code = FixEMACertificateACLInMachineStoreError.EnumFixEMACertificateACLInMachineStoreError.NoPrivateKey;
                return ret;
            }

            using (var store = new X509Store("My", StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    var rsa = cert.PrivateKey as RSACryptoServiceProvider;
                    if (rsa != null)
                    {
                        var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
                        {
                            Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                            CryptoKeySecurity = rsa.CspKeyContainerInfo.CryptoKeySecurity
                        };

                        //remove Everyone access to the certificate
                        SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                        CryptoKeySecurity cryptoKeySecurity = cspParameters.CryptoKeySecurity;
                        // GetAccessRules(true, false, ...) returns explicit rules only, with
                        // identities given as SIDs so they can be compared with the Everyone SID.
                        AuthorizationRuleCollection arc = cryptoKeySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                        foreach (CryptoKeyAccessRule rule in arc)
                        {
                            if (rule.IdentityReference.Equals(everyone))
                            {
                                cryptoKeySecurity.RemoveAccessRule(rule);
                            }
                        }

                        //admin account to access
                        IdentityReference account = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                        cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(account, CryptoKeyRights.FullControl, AccessControlType.Allow));

                        //system account to access
                        IdentityReference account2 = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                        cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(account2, CryptoKeyRights.FullControl, AccessControlType.Allow));

                        if (addIISAccount)
                        {
                            //IIS to access
                            try
                            {
                                cspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(IISDefaultAppPool, CryptoKeyRights.GenericRead, AccessControlType.Allow));
                            }
                            catch { }
                        }

                        // Opening the provider writes the edited rules, removals included, back to
                        // the container.
                        using (new RSACryptoServiceProvider(cspParameters))
                        {
                            //nothing needs to be here
                        }
                    }
                }
                catch (Exception e)
                {
                    ret.code = FixEMACertificateACLInMachineStoreError.EnumFixEMACertificateACLInMachineStoreError.GrantPermissionException;
                    ret.message = e.ToString();
                    return ret;
                }
                finally
                {
                    // The store is closed in finally, so it is released on the error return as
                    // well.
                    store.Close();
                }
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Checks if a certificate was issued by a root or not
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="root"></param>
        /// <returns></returns>
        public bool IsCertIssuedByRoot(X509Certificate2 cert, X509Certificate2 root)
        {
            // Build the chain with the root as an extra store, allowing an unknown certificate authority
            // The first element in the chain will be the target certificate
            // The last element in the chain will be the root certificate used to build the chain

            var ch = new X509Chain();
            // root is supplied as an extra store and AllowUnknownCertificateAuthority is set, so a
            // root that is not installed as trusted still lets Build succeed. Revocation is not
            // checked.
            ch.ChainPolicy.ExtraStore.Add(root);
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            ch.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
            var canBuildChain = ch.Build(cert);

            if (!canBuildChain)
            {
                ch.Dispose();
                return false;
            }

            var chain = ch.ChainElements;
            ch.Dispose();

            // Build can also succeed through some other root, so the last element's thumbprint
            // must equal root's for the result to be true. A certificate chaining to a different
            // installed root gives false.
            return chain[chain.Count - 1].Certificate.Thumbprint == root.Thumbprint;
        }
        
        
        /// <summary>
        /// code names the first check that failed, in the order GetCertificateStatusWithCRL runs
        /// them, and message holds a short text for that check.
        /// </summary>
        public struct ValidationStatus
        {
        

            public string message;

            public enum EnumCertificateStatus
            {
                NoError = 0,
                NoCert = 1,
                NoPrivateKey = 2,
                NoRoot = 3,
                NoCRL = 4,
                NoIssuedByRoot = 5,
                Revoked = 6,
            }

            public EnumCertificateStatus code;
        }

        /// <summary>
        /// Checks that the certificate was issued by the root, is not revoked in the CRL and has a private key
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="root"></param>
        /// <param name="crl"></param>
        /// <returns></returns>
        public ValidationStatus GetCertificateStatusWithCRL(X509Certificate2 cert, X509Certificate2 root, byte[] crl)
        {
            // Checks run in a fixed order and stop at the first failure: certificate, root, issued
            // by root, CRL present, not revoked, private key. So a revoked certificate without a
            // private key reports Revoked, and a certificate from another root reports
            // NoIssuedByRoot even when no CRL is given. Unlike IsRevoked on its own, a null CRL is
            // a failure here (NoCRL).
            var ret = new ValidationStatus
            {
                message = String.Empty,
                code = ValidationStatus.EnumCertificateStatus.NoError
            };

            if (cert == null)
            {
                ret.message = "Missing or invalid certificate.";
                ret.code = ValidationStatus.EnumCertificateStatus.NoCert;
                return ret;
            }
            
            if (root == null)
            {
                ret.message = "Missing or invalid root certificate.";
                ret.code = ValidationStatus.EnumCertificateStatus.NoRoot;
                return ret;
            }

            var isIssuedByRoot = IsCertIssuedByRoot(cert, root);

            // Check that the certificate was issused by the correct root
            if (!isIssuedByRoot)
            {
                // Certificate was issued by another root
                ret.message = "Invalid certificate.";
                ret.code = ValidationStatus.EnumCertificateStatus.NoIssuedByRoot;
                return ret;
            }


            if (crl == null)
            {
                ret.message = "Missing or invalid CRL.";
                ret.code = ValidationStatus.EnumCertificateStatus.NoCRL;
                return ret;
            }
            
            // The same flag is reused. It is true on entry here, so after the &= it is false
            // exactly when the certificate is revoked.
            isIssuedByRoot &= !IsRevoked(crl, cert);

            if (!isIssuedByRoot)
            {
                ret.message = "Revoked certificate.";
                ret.code = ValidationStatus.EnumCertificateStatus.Revoked;
                return ret;
            }
            
            if (!cert.HasPrivateKey)
            {
                ret.message = "Missing certificate private key.";
                ret.code = ValidationStatus.EnumCertificateStatus.NoPrivateKey;
                return ret;
            }

            return ret;
        }

        public X509Certificate2 IssueSignedCertificate(X509Certificate2 rootCertificate, string commonName, 
            string[] dnsNames, string orgName, string countryCode, int keySize, IssueCertType certType, SignatureAlgorithm sigAlg)
        {
            // Instance form of IssueSignedCert for interface callers, with the same
            // null-on-failure rules.
            return IssueSignedCert(rootCertificate, commonName, dnsNames, orgName, countryCode, keySize, certType, sigAlg);
        }

        public X509Certificate2 CreateSelfSignedCertificate(CertificateCreationProperties certificateCreationProperties, X509Certificate2 existingCert = null)
        {
            // Copies the properties into CreateSelfSignedCert, passing IsThisEmaRootCert as its
            // bEMARoot flag.
            return CreateSelfSignedCert(certificateCreationProperties.CommonName, certificateCreationProperties.OrgName, certificateCreationProperties.OrgUnitName,
                certificateCreationProperties.CountryCode, certificateCreationProperties.SigAlg, certificateCreationProperties.KeyStorageFlags,
                certificateCreationProperties.IsCaCert, certificateCreationProperties.KeySize, certificateCreationProperties.IsThisEmaRootCert, existingCert);
        }

        public CertificateInMachineStoreError SaveCertificateInMachineStore(X509Certificate2 cert, bool addIisAccount, bool removePrivateKey)
        {
            // With removePrivateKey, a public-only copy is made by exporting DER and re-importing
            // it, and that copy is stored without access-rule work; it is disposed after
            // AddCertificateInMachineStore returns. Otherwise the certificate is stored with its
            // key and checkPrivatekey is true, so a certificate lacking a key returns
            // NoPrivateKey.
            if (removePrivateKey)
            {
                using (var copy = new X509Certificate2(cert.Export(X509ContentType.Cert)))
                {
                    return AddCertificateInMachineStore(copy, addIisAccount, checkPrivatekey: false);
                }
            }
            return AddCertificateInMachineStore(cert, addIisAccount, checkPrivatekey:!removePrivateKey);
        }

        public FixEMACertificateACLInMachineStoreError FixEmaCertAclInMachineStore(X509Certificate2 cert, bool addIisAccount)
        {
            return FixEMACertificateACLInMachineStore(cert, addIisAccount);
        }

        public (string, string[]) GetCommonNameAndSubjectAlternateNamesFromCertificate(X509Certificate2 cert)
        {
            if (cert == null)
            {
                return (String.Empty, Array.Empty<string>());
            }
            var commonName = cert.GetNameInfo(X509NameType.SimpleName, false);

            var certExtensionList = cert.Extensions.GetEnumerator();
                while (certExtensionList.MoveNext())
                {
                    var extension = certExtensionList.Current;
                    var encodedData = new AsnEncodedData(extension.Oid, extension.RawData);

                    if (string.Equals(extension.Oid.FriendlyName, "Subject Alternative Name", StringComparison.OrdinalIgnoreCase))
                    {
                        var formattedExtensionData = encodedData.Format(true);
                        return (commonName, formattedExtensionData.Split(new [] { "\r\n", "\r", "\n", "DNS Name=" }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
            
            return (commonName, Array.Empty<string>());
        }
        /// <summary>
        /// For certificates that are not the web or recovery certificate, deletes the private key's
        /// CSP container, then disposes the certificate. Returns an empty string on success or the
        /// exception text on failure. forceSkipped returns at once without disposing anything.
        /// </summary>
        public string CleanUpPrivateKeyAndDisposeCert(X509Certificate2 cert, bool forceSkipped = false)
        {
            if (forceSkipped) return string.Empty;

            try
            {
                if (cert == null) return string.Empty;
                // NEVER remove STUN, RACL, WEB cert from machine.
                if (cert.PrivateKey != null && !new CertInBothDbAndCertStore(cert).IsThisWebServerOrRecoveryServerCert())
                {
                    var rsa = (RSACryptoServiceProvider)cert.PrivateKey;
                    // Turning off PersistKeyInCsp before Clear makes the provider delete the key
                    // container rather than just release it. The cast above throws
                    // InvalidCastException for non-CryptoAPI keys, and that exception becomes the
                    // returned text.
                    rsa.PersistKeyInCsp = false;
                    cert.PrivateKey.Clear();
                    cert.Reset();
                }
                cert.Dispose();
                return String.Empty;
            }
            catch (Exception e)
            {
                return e.ToString();
            }

        }
        /// <summary>
        /// A null certificate, a missing private key or a failing conversion all give null. The PEM
        /// text from CertificateGeneratorBC is then decoded as base64 outside the try, so a
        /// FormatException from that step reaches the caller.
        /// </summary>
        public byte[] GetPkcs1PrivateKeyFromCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return null;
            }

            if (!certificate.HasPrivateKey)
            {
                return null;
            }

            string pkcs1pemString;
            try
            {
                pkcs1pemString = CertificateGeneratorBC.ConvertPrivateKeyToPem(certificate, String.Empty, false);
            }
            catch
            {
                return null;
            }

            return Convert.FromBase64String(pkcs1pemString);
        }

        public bool IsSelfSignedCertificate(X509Certificate2 cert)
        {
            // A null certificate is reported as not self-signed instead of throwing inside the
            // key-identifier helpers.
            if (cert == null)
            {
                return false;
            }

            return IsSelfSignedCert(cert);
        }

        public string GetCertificateCommonName(X509Certificate2 cert)
        {
            // Returns null only for a null certificate; otherwise returns the CN, the O value or
            // "Unknown", as GetCertificateString decides.
            if (cert == null)
            {
                return null;
            }

            return GetCertificateString(cert);
        }

        public bool IsAmtActivationCert(X509Certificate2 cert)
        {
            // True when the subject has exactly one OU equal to ORG_UNIT_NAME by ordinal
            // comparison, or when any EKU extension lists the client-setup OID. Certificates from
            // IssueSignedCert with TlsConfig, TlsSwitchbox or AllPermissions pass both tests. A
            // second OU makes the first test fail, which leaves only the EKU test.
            var orgUnits = GetCertificateSubjectAttribute("OU", cert);
            if ((orgUnits.Length == 1 && string.CompareOrdinal(orgUnits[0], ORG_UNIT_NAME) == 0) ||
                HasExtendedKeyUsageValue(cert, IntelEnhancedKeyUsageOids.INTEL_AMT_CLIENT_SETUP_CERTIFICATE_OID))
            {
                return true;
            }

            return false;
        }

        public X509Certificate2 GetCertificateObjectFromCertificateString(string str, bool useMachineKeySet)
        {
            // Instance form of StrToCertWithException, with the same null and exception behaviour.
            return StrToCertWithException(str, useMachineKeySet);
        }

        public int FindLeafCertIndex(X509Certificate2[] certs)
        {
            if (certs == null || certs.Length == 0)
            {
                return -1;
            }

            for (var i = 0; i < certs.Length; i++)
            {
                var candidate = certs[i];
                var isIssuerOfAnother = false;
                for (var j = 0; j < certs.Length; j++)
                {
                    if (i != j && string.Compare(certs[j].Issuer, candidate.Subject, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isIssuerOfAnother = true;
                        break;
                    }
                }

                if (!isIssuerOfAnother)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
