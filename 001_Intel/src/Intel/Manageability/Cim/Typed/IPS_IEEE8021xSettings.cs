using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_IEEE8021xSettings, the IEEE 802.1x settings of the wired interface: whether
    /// they are enabled, used in S0 and how long PXE waits, and the certificates they use.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_IEEE8021xSettings")]
    [XmlRootAttribute("IPS_IEEE8021xSettings", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_IEEE8021xSettings", IsNullable = false)]
    public class IPS_IEEE8021xSettings : CIM_IEEE8021xSettings
    {
        public IPS_IEEE8021xSettings()
        {
        }

        public IPS_IEEE8021xSettings(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_IEEE8021xSettings(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveAvailableInS0()
        {
            RemoveField("AvailableInS0");
        }

        public virtual bool AvailableInS0Exist
        {
            get
            {
                return ContainsField("AvailableInS0");
            }
        }

        [CimField(false, false)]
        public virtual bool AvailableInS0
        {
            get
            {
                return bool.Parse(this["AvailableInS0"][0]);
            }
            set
            {
                SetOrAddField("AvailableInS0", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEnabled()
        {
            RemoveField("Enabled");
        }

        public virtual bool EnabledExist
        {
            get
            {
                return ContainsField("Enabled");
            }
        }

        [CimField(false, false)]
        public virtual uint Enabled
        {
            get
            {
                return uint.Parse(this["Enabled"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Enabled", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemovePxeTimeout()
        {
            RemoveField("PxeTimeout");
        }

        public virtual bool PxeTimeoutExist
        {
            get
            {
                return ContainsField("PxeTimeout");
            }
        }

        [CimField(false, false)]
        public virtual uint PxeTimeout
        {
            get
            {
                return uint.Parse(this["PxeTimeout"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("PxeTimeout", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual uint SetCertificates(CimReference inServerCertificateIssuer, CimReference inClientCertificate)
        {
            SetCertificates_INPUT input = new SetCertificates_INPUT(XmlNamespace);
            if (inServerCertificateIssuer != null)
            {
                input.ServerCertificateIssuer = inServerCertificateIssuer;
            }
            if (inClientCertificate != null)
            {
                input.ClientCertificate = inClientCertificate;
            }
            SetCertificates_OUTPUT output;
            uint returnValue = Invoke("SetCertificates", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_IEEE8021xSettings", IsNullable = false)]
        private class SetCertificates_INPUT : CimParams
        {
            public SetCertificates_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual CimReference ServerCertificateIssuer
            {
                set
                {
                    SetOrAddField("ServerCertificateIssuer", value.Serialize(false));
                }
            }

            [CimField(false, true)]
            public virtual CimReference ClientCertificate
            {
                set
                {
                    SetOrAddField("ClientCertificate", value.Serialize(false));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_IEEE8021xSettings", IsNullable = false)]
        private class SetCertificates_OUTPUT : CimParams
        {
            public SetCertificates_OUTPUT()
                : base("")
            {
            }
        }

        public static Collection<IPS_IEEE8021xSettings> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_IEEE8021xSettings>(CimBase.Enumerate<IPS_IEEE8021xSettings>(client, cimKeys));
        }

        public static Collection<IPS_IEEE8021xSettings> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_IEEE8021xSettings>(CimBase.Enumerate<IPS_IEEE8021xSettings>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_IEEE8021xSettings>(client);
        }


        /// <summary>
        /// Keys that pick IPS_IEEE8021xSettings instances.
        /// </summary>
        public new class CimKeys : CIM_IEEE8021xSettings.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
