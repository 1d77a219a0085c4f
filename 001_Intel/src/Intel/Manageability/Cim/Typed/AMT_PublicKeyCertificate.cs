using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Class encapsulating AMT_PublicKeyCertificate
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyCertificate")]
    [XmlRoot("AMT_PublicKeyCertificate", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicKeyCertificate", IsNullable = false)]
    public class AMT_PublicKeyCertificate : CIM_Credential
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AMT_PublicKeyCertificate()
            : base()
        {
        }

        /// <summary>
        /// Constructor from XML
        /// </summary>
        /// <param name="xml">
        /// XML used for deserializing 
        /// </param>
        public AMT_PublicKeyCertificate(String xml)
            : base(null as IWSManClient)
        {
            // The base constructor runs first with a null client. Every field then comes from the
            // XML text.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor using WS-Management client
        /// </summary>
        /// <param name="client">
        /// WS-Management client
        /// </param>
        public AMT_PublicKeyCertificate(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// InstanceID
        /// </summary>
        [CimField(true, true)]
        public override String InstanceID
        {
            // CimKeys also exposes InstanceID, where it selects one certificate when enumerating
            // with keys.
            get { return GetField("InstanceID")[0]; }
            set { SetOrAddField("InstanceID", value); }
        }

        /// <summary>
        /// Removes property Issuer
        /// </summary>
        public virtual void RemoveIssuer()
        {
            RemoveField("Issuer");
        }

        /// <summary>
        /// Checks if property Issuer exists
        /// </summary>
        public virtual bool IssuerExist
        {
            get { return ContainsField("Issuer"); }
        }

        /// <summary>
        /// Issuer
        /// </summary>
        [CimField(false, false)]
        public virtual String Issuer
        {
            // Issuer is plain text, returned without parsing.
            get { return GetField("Issuer")[0]; }
            set { SetOrAddField("Issuer", value); }
        }

        /// <summary>
        /// Removes property Subject
        /// </summary>
        public virtual void RemoveSubject()
        {
            RemoveField("Subject");
        }

        /// <summary>
        /// Checks if property Subject exists
        /// </summary>
        public virtual bool SubjectExist
        {
            get { return ContainsField("Subject"); }
        }

        /// <summary>
        /// Subject
        /// </summary>
        [CimField(false, false)]
        public virtual String Subject
        {
            get { return GetField("Subject")[0]; }
            set { SetOrAddField("Subject", value); }
        }

        /// <summary>
        /// Removes property TrustedRootCertficate
        /// </summary>
        public virtual void RemoveTrustedRootCertficate()
        {
            // The literal "TrustedRootCertficate" is the field name. The Remove, Exist and
            // property members must all use exactly this spelling.
            RemoveField("TrustedRootCertficate");
        }

        /// <summary>
        /// Checks if property TrustedRootCertficate exists
        /// </summary>
        public virtual bool TrustedRootCertficateExist
        {
            get { return ContainsField("TrustedRootCertficate"); }
        }

        /// <summary>
        /// TrustedRootCertficate
        /// </summary>
        [CimField(false, false)]
        public virtual Boolean TrustedRootCertficate
        {
            // Reads accept "true" or "false" in any letter case. Writes store lowercase.
            get { return Boolean.Parse(this["TrustedRootCertficate"][0]); }
            set { SetOrAddField("TrustedRootCertficate", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property X509Certificate
        /// </summary>
        public virtual void RemoveX509Certificate()
        {
            RemoveField("X509Certificate");
        }

        /// <summary>
        /// Checks if property X509Certificate exists
        /// </summary>
        public virtual bool X509CertificateExist
        {
            get { return ContainsField("X509Certificate"); }
        }

        /// <summary>
        /// X509Certificate
        /// </summary>
        [CimField(false, false)]
        public virtual Byte[] X509Certificate
        {
            // The certificate bytes travel as Base64: every 3 bytes become 4 characters, so a
            // 1,200-byte certificate is 1,600 characters. Malformed text throws FormatException.
            // Each read returns a new array.
            get { return Convert.FromBase64String(GetField("X509Certificate")[0]); }
            // Convert.ToBase64String throws ArgumentNullException for a null array.
            set { SetOrAddField("X509Certificate", Convert.ToBase64String(value)); }
        }

        /// <summary>
        /// Enumerates instances of AMT_PublicKeyCertificate
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PublicKeyCertificate> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_PublicKeyCertificate>(CimBase.Enumerate<AMT_PublicKeyCertificate>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates all instances of AMT_PublicKeyCertificate
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PublicKeyCertificate> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_PublicKeyCertificate>(CimBase.Enumerate<AMT_PublicKeyCertificate>(client));
        }

        /// <summary>
        /// Deletes instances of AMT_PublicKeyCertificate
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_PublicKeyCertificate>(client);
        }
        

        /// <summary>
        /// WS-Management clients for interacting with AMT_PublicKeyCertificate
        /// </summary>
        public class CimKeys : CIM_Credential.CimKeys
        {
            /// <summary>
            /// InstanceID
            /// </summary>
            public virtual String InstanceID
            {
                // Set this to pick one certificate by its InstanceID for Enumerate(client,
                // cimKeys).
                get { return GetKey("InstanceID"); }
                set { SetOrAddKey("InstanceID", value); }
            }

            /// <summary>
            /// Default constructor
            /// </summary>
            public CimKeys() : base() {}
        }
    }
}
