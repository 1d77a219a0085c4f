using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_IEEE8021xSettings, the IEEE 802.1x authentication settings of a network
    /// profile.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_IEEE8021xSettings")]
    [XmlRootAttribute("CIM_IEEE8021xSettings", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_IEEE8021xSettings", IsNullable = false)]
    public class CIM_IEEE8021xSettings : CIM_SettingData
    {
        public CIM_IEEE8021xSettings()
        {
        }

        public CIM_IEEE8021xSettings(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_IEEE8021xSettings(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveAuthenticationProtocol()
        {
            RemoveField("AuthenticationProtocol");
        }

        public virtual bool AuthenticationProtocolExist
        {
            get
            {
                return ContainsField("AuthenticationProtocol");
            }
        }

        [CimField(false, false)]
        public virtual ushort AuthenticationProtocol
        {
            get
            {
                return ushort.Parse(this["AuthenticationProtocol"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("AuthenticationProtocol", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemovePassword()
        {
            RemoveField("Password");
        }

        public virtual bool PasswordExist
        {
            get
            {
                return ContainsField("Password");
            }
        }

        [CimField(false, false)]
        public virtual string Password
        {
            get
            {
                return GetField("Password")[0];
            }
            set
            {
                SetOrAddField("Password", value);
            }
        }

        public virtual void RemoveServerCertificateName()
        {
            RemoveField("ServerCertificateName");
        }

        public virtual bool ServerCertificateNameExist
        {
            get
            {
                return ContainsField("ServerCertificateName");
            }
        }

        [CimField(false, false)]
        public virtual string ServerCertificateName
        {
            get
            {
                return GetField("ServerCertificateName")[0];
            }
            set
            {
                SetOrAddField("ServerCertificateName", value);
            }
        }

        public virtual void RemoveServerCertificateNameComparison()
        {
            RemoveField("ServerCertificateNameComparison");
        }

        public virtual bool ServerCertificateNameComparisonExist
        {
            get
            {
                return ContainsField("ServerCertificateNameComparison");
            }
        }

        [CimField(false, false)]
        public virtual ushort ServerCertificateNameComparison
        {
            get
            {
                return ushort.Parse(this["ServerCertificateNameComparison"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("ServerCertificateNameComparison", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveUsername()
        {
            RemoveField("Username");
        }

        public virtual bool UsernameExist
        {
            get
            {
                return ContainsField("Username");
            }
        }

        [CimField(false, false)]
        public virtual string Username
        {
            get
            {
                return GetField("Username")[0];
            }
            set
            {
                SetOrAddField("Username", value);
            }
        }

        public static Collection<CIM_IEEE8021xSettings> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_IEEE8021xSettings>(CimBase.Enumerate<CIM_IEEE8021xSettings>(client, cimKeys));
        }

        public static Collection<CIM_IEEE8021xSettings> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_IEEE8021xSettings>(CimBase.Enumerate<CIM_IEEE8021xSettings>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_IEEE8021xSettings>(client);
        }


        /// <summary>
        /// Keys that pick CIM_IEEE8021xSettings instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
