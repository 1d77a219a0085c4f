using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Class encapsulating AMT_ProvisioningCertificateHash
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ProvisioningCertificateHash")]
    [XmlRoot("AMT_ProvisioningCertificateHash", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ProvisioningCertificateHash", IsNullable = false)]
    public class AMT_ProvisioningCertificateHash : CIM_Credential
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AMT_ProvisioningCertificateHash()
            : base()
        {
        }

        /// <summary>
        /// Constructor from XML
        /// </summary>
        /// <param name="xml">
        /// XML used for deserializing 
        /// </param>
        public AMT_ProvisioningCertificateHash(String xml)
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
        public AMT_ProvisioningCertificateHash(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Removes property Description
        /// </summary>
        public override void RemoveDescription()
        {
            // This overrides the inherited Description members. RemoveDescription,
            // DescriptionExist and the property all name "Description" and must stay in step.
            RemoveField("Description");
        }

        /// <summary>
        /// Checks if property Description exists
        /// </summary>
        public override bool DescriptionExist
        {
            get { return ContainsField("Description"); }
        }

        /// <summary>
        /// Description
        /// </summary>
        [CimField(false, false)]
        public override String Description
        {
            // The first stored value is returned as it is, with no parsing, so any text
            // round-trips unchanged.
            get { return GetField("Description")[0]; }
            set { SetOrAddField("Description", value); }
        }

        /// <summary>
        /// Removes property Enabled
        /// </summary>
        public virtual void RemoveEnabled()
        {
            RemoveField("Enabled");
        }

        /// <summary>
        /// Checks if property Enabled exists
        /// </summary>
        public virtual bool EnabledExist
        {
            get { return ContainsField("Enabled"); }
        }

        /// <summary>
        /// Enabled
        /// </summary>
        [CimField(false, false)]
        public virtual Boolean Enabled
        {
            // Reads accept "true" or "false" in any letter case. Writes store lowercase.
            get { return Boolean.Parse(this["Enabled"][0]); }
            set { SetOrAddField("Enabled", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property HashData
        /// </summary>
        public virtual void RemoveHashData()
        {
            RemoveField("HashData");
        }

        /// <summary>
        /// Checks if property HashData exists
        /// </summary>
        public virtual bool HashDataExist
        {
            get { return ContainsField("HashData"); }
        }

        /// <summary>
        /// HashData
        /// </summary>
        [CimField(false, false)]
        public virtual Byte[] HashData
        {
            // The hash travels as Base64 text; for example, a 32-byte digest becomes 44
            // characters. Convert.FromBase64String throws FormatException on malformed text. It
            // returns a new array on every read, so editing the returned bytes leaves the field
            // unchanged.
            get { return Convert.FromBase64String(GetField("HashData")[0]); }
            // Convert.ToBase64String throws ArgumentNullException for a null array.
            set { SetOrAddField("HashData", Convert.ToBase64String(value)); }
        }

        /// <summary>
        /// Removes property HashType
        /// </summary>
        public virtual void RemoveHashType()
        {
            RemoveField("HashType");
        }

        /// <summary>
        /// Checks if property HashType exists
        /// </summary>
        public virtual bool HashTypeExist
        {
            get { return ContainsField("HashType"); }
        }

        /// <summary>
        /// HashType
        /// </summary>
        [CimField(false, false)]
        public virtual Byte HashType
        {
            // The hash type is a byte code stored in decimal, from 0 to 255.
            get { return Byte.Parse(this["HashType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("HashType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// InstanceID
        /// </summary>
        [CimField(true, true)]
        public override String InstanceID
        {
            // CimKeys also exposes InstanceID, where it selects one hash when enumerating with
            // keys. The text is stored as given.
            get { return GetField("InstanceID")[0]; }
            set { SetOrAddField("InstanceID", value); }
        }

        /// <summary>
        /// Removes property IsDefault
        /// </summary>
        public virtual void RemoveIsDefault()
        {
            RemoveField("IsDefault");
        }

        /// <summary>
        /// Checks if property IsDefault exists
        /// </summary>
        public virtual bool IsDefaultExist
        {
            get { return ContainsField("IsDefault"); }
        }

        /// <summary>
        /// IsDefault
        /// </summary>
        [CimField(false, false)]
        public virtual Boolean IsDefault
        {
            // Reads accept "true" or "false" in any letter case. Writes store lowercase.
            get { return Boolean.Parse(this["IsDefault"][0]); }
            set { SetOrAddField("IsDefault", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Enumerates instances of AMT_ProvisioningCertificateHash
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_ProvisioningCertificateHash> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_ProvisioningCertificateHash>(CimBase.Enumerate<AMT_ProvisioningCertificateHash>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates all instances of AMT_ProvisioningCertificateHash
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_ProvisioningCertificateHash> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_ProvisioningCertificateHash>(CimBase.Enumerate<AMT_ProvisioningCertificateHash>(client));
        }

        /// <summary>
        /// Deletes instances of AMT_ProvisioningCertificateHash
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_ProvisioningCertificateHash>(client);
        }
        

        /// <summary>
        /// WS-Management clients for interacting with AMT_ProvisioningCertificateHash
        /// </summary>
        public class CimKeys : CIM_Credential.CimKeys
        {
            /// <summary>
            /// InstanceID
            /// </summary>
            public virtual String InstanceID
            {
                // Set this to pick one hash by its InstanceID for Enumerate(client, cimKeys).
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
