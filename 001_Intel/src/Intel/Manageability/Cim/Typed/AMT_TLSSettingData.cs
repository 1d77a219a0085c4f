namespace Intel.Manageability.Cim.Typed
{
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Intel.Manageability.Cim;
    using Intel.Manageability.Cim.Untyped;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// Class: AMT_TLSSettingData <br />
    /// CIM Description: AMT_TLSSettingData
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSSettingData")]
    [XmlRootAttribute("AMT_TLSSettingData", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSSettingData", IsNullable=false)]
    public class AMT_TLSSettingData : CIM_SettingData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TLSSettingData()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TLSSettingData(string xml)
            : base((IWSManClient)null)
        {
            // An instance built from XML has no client and cannot make remote calls until one is
            // given.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TLSSettingData(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// RemoveAcceptNonSecureConnections class method.
        /// </summary>
        public virtual void RemoveAcceptNonSecureConnections()
        {
            RemoveField("AcceptNonSecureConnections");
        }

        /// <summary>
        /// Returns true if the AcceptNonSecureConnections exist.
        /// </summary>
        public virtual bool AcceptNonSecureConnectionsExist
        {
            get
            {
                return ContainsField("AcceptNonSecureConnections");
            }
        }

        /// <summary>
        /// Gets or sets the AcceptNonSecureConnections field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual bool AcceptNonSecureConnections
        {
            get
            {
                // Bool.Parse ignores case, so "true" and "True" both read correctly, but any other
                // text throws.
                return bool.Parse(this["AcceptNonSecureConnections"][0]);
            }
            set
            {
                // The value is lower-cased so it goes over the wire as "true" or "false", the XML
                // Schema boolean form, rather than .NET's "True" or "False".
                SetOrAddField("AcceptNonSecureConnections", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Gets or sets the Enabled field with a strong-typed property.
        /// </summary>
        [CimField(false, true)]
        public virtual bool Enabled
        {
            get
            {
                // Enabled has no Exist check or Remove method because it is marked as required, so
                // reading it assumes the field is present.
                return bool.Parse(this["Enabled"][0]);
            }
            set
            {
                SetOrAddField("Enabled", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// RemoveMutualAuthentication class method.
        /// </summary>
        public virtual void RemoveMutualAuthentication()
        {
            RemoveField("MutualAuthentication");
        }

        /// <summary>
        /// Returns true if the MutualAuthentication exist.
        /// </summary>
        public virtual bool MutualAuthenticationExist
        {
            get
            {
                return ContainsField("MutualAuthentication");
            }
        }

        /// <summary>
        /// Gets or sets the MutualAuthentication field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual bool MutualAuthentication
        {
            get
            {
                // Check MutualAuthenticationExist first, because the getter fails when the field
                // is absent.
                return bool.Parse(this["MutualAuthentication"][0]);
            }
            set
            {
                SetOrAddField("MutualAuthentication", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// RemoveNonSecureConnectionsSupported class method.
        /// </summary>
        public virtual void RemoveNonSecureConnectionsSupported()
        {
            RemoveField("NonSecureConnectionsSupported");
        }

        /// <summary>
        /// Returns true if the NonSecureConnectionsSupported exist.
        /// </summary>
        public virtual bool NonSecureConnectionsSupportedExist
        {
            get
            {
                return ContainsField("NonSecureConnectionsSupported");
            }
        }

        /// <summary>
        /// Gets or sets the NonSecureConnectionsSupported field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual bool NonSecureConnectionsSupported
        {
            get
            {
                return bool.Parse(this["NonSecureConnectionsSupported"][0]);
            }
            set
            {
                SetOrAddField("NonSecureConnectionsSupported", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// RemoveTrustedCN class method.
        /// </summary>
        public virtual void RemoveTrustedCN()
        {
            RemoveField("TrustedCN");
        }

        /// <summary>
        /// Returns true if the TrustedCN exist.
        /// </summary>
        public virtual bool TrustedCNExist
        {
            get
            {
                return ContainsField("TrustedCN");
            }
        }

        /// <summary>
        /// Gets or sets the TrustedCN field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual string[] TrustedCN
        {
            get
            {
                // All values of the field are returned as an array, in the order the field stores
                // them.
                return CimTypesUtils.StringArrayToArray<string>(this["TrustedCN"]);
            }
            set
            {
                // Each name is turned into its own field value, so one item in the array becomes
                // one stored value.
                var valStr = CimTypesUtils.ArrayToStringArray(value);
                SetOrAddField("TrustedCN", valStr);
            }
        }

        /// <summary>
        /// RemoveX509IssuerName class method.
        /// </summary>
        public virtual void RemoveX509IssuerName()
        {
            RemoveField("X509IssuerName");
        }

        /// <summary>
        /// Returns true if the X509IssuerName exist.
        /// </summary>
        public virtual bool X509IssuerNameExist
        {
            get
            {
                return ContainsField("X509IssuerName");
            }
        }

        /// <summary>
        /// Gets or sets the X509IssuerName field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual string X509IssuerName
        {
            get
            {
                return GetField("X509IssuerName")[0];
            }
            set
            {
                SetOrAddField("X509IssuerName", value);
            }
        }

        /// <summary>
        /// RemoveX509SerialNumber class method.
        /// </summary>
        public virtual void RemoveX509SerialNumber()
        {
            RemoveField("X509SerialNumber");
        }

        /// <summary>
        /// Returns true if the X509SerialNumber exist.
        /// </summary>
        public virtual bool X509SerialNumberExist
        {
            get
            {
                return ContainsField("X509SerialNumber");
            }
        }

        /// <summary>
        /// Gets or sets the X509SerialNumber field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual byte[] X509SerialNumber
        {
            get
            {
                // The serial number is stored as Base64 text; a value that is not valid Base64
                // throws a FormatException here.
                return Convert.FromBase64String(GetField("X509SerialNumber")[0]);
            }
            set
            {
                // A null array cannot be Base64-encoded; to clear the field, use
                // RemoveX509SerialNumber instead.
                SetOrAddField("X509SerialNumber", Convert.ToBase64String(value));
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TLSSettingData with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TLSSettingData</returns>
        public static Collection<AMT_TLSSettingData> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_TLSSettingData>(Enumerate<AMT_TLSSettingData>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TLSSettingData.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TLSSettingData</returns>
        public static Collection<AMT_TLSSettingData> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TLSSettingData>(Enumerate<AMT_TLSSettingData>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_TLSSettingData>(client);
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_SettingData.CimKeys
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public CimKeys()
                : base()
            {
            }
        }
    }
}
