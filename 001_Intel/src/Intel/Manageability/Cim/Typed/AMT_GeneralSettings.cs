using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_GeneralSettings, the general settings of the firmware: host and domain names,
    /// the host OS FQDN, the ping response, the digest realm and the idle wake timeout.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_GeneralSettings")]
    [XmlRootAttribute("AMT_GeneralSettings", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_GeneralSettings", IsNullable = false)]
    public class AMT_GeneralSettings : CIM_SettingData
    {
        public AMT_GeneralSettings()
        {
        }

        public AMT_GeneralSettings(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_GeneralSettings(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveDigestRealm()
        {
            RemoveField("DigestRealm");
        }

        public virtual bool DigestRealmExist
        {
            get
            {
                return ContainsField("DigestRealm");
            }
        }

        [CimField(false, false)]
        public virtual string DigestRealm
        {
            get
            {
                return GetField("DigestRealm")[0];
            }
            set
            {
                SetOrAddField("DigestRealm", value);
            }
        }

        public virtual void RemoveDomainName()
        {
            RemoveField("DomainName");
        }

        public virtual bool DomainNameExist
        {
            get
            {
                return ContainsField("DomainName");
            }
        }

        [CimField(false, false)]
        public virtual string DomainName
        {
            get
            {
                return GetField("DomainName")[0];
            }
            set
            {
                SetOrAddField("DomainName", value);
            }
        }

        public virtual void RemoveHostName()
        {
            RemoveField("HostName");
        }

        public virtual bool HostNameExist
        {
            get
            {
                return ContainsField("HostName");
            }
        }

        [CimField(false, false)]
        public virtual string HostName
        {
            get
            {
                return GetField("HostName")[0];
            }
            set
            {
                SetOrAddField("HostName", value);
            }
        }

        public virtual void RemoveHostOSFQDN()
        {
            RemoveField("HostOSFQDN");
        }

        public virtual bool HostOSFQDNExist
        {
            get
            {
                return ContainsField("HostOSFQDN");
            }
        }

        [CimField(false, false)]
        public virtual string HostOSFQDN
        {
            get
            {
                return GetField("HostOSFQDN")[0];
            }
            set
            {
                SetOrAddField("HostOSFQDN", value);
            }
        }

        public virtual void RemoveIdleWakeTimeout()
        {
            RemoveField("IdleWakeTimeout");
        }

        public virtual bool IdleWakeTimeoutExist
        {
            get
            {
                return ContainsField("IdleWakeTimeout");
            }
        }

        [CimField(false, false)]
        public virtual uint IdleWakeTimeout
        {
            get
            {
                return uint.Parse(this["IdleWakeTimeout"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("IdleWakeTimeout", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemovePingResponseEnabled()
        {
            RemoveField("PingResponseEnabled");
        }

        public virtual bool PingResponseEnabledExist
        {
            get
            {
                return ContainsField("PingResponseEnabled");
            }
        }

        [CimField(false, false)]
        public virtual bool PingResponseEnabled
        {
            get
            {
                return bool.Parse(this["PingResponseEnabled"][0]);
            }
            set
            {
                SetOrAddField("PingResponseEnabled", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<AMT_GeneralSettings> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_GeneralSettings>(CimBase.Enumerate<AMT_GeneralSettings>(client, cimKeys));
        }

        public static Collection<AMT_GeneralSettings> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_GeneralSettings>(CimBase.Enumerate<AMT_GeneralSettings>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_GeneralSettings>(client);
        }


        /// <summary>
        /// Keys that pick AMT_GeneralSettings instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
