using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_OptInService, the user consent service: which operations need consent, where
    /// the consent request stands, and the methods that start, answer and cancel it.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService")]
    [XmlRootAttribute("IPS_OptInService", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
    public class IPS_OptInService : CIM_Service
    {
        public IPS_OptInService()
        {
        }

        public IPS_OptInService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_OptInService(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveOptInDisplayTimeout()
        {
            RemoveField("OptInDisplayTimeout");
        }

        public virtual bool OptInDisplayTimeoutExist
        {
            get
            {
                return ContainsField("OptInDisplayTimeout");
            }
        }

        [CimField(false, false)]
        public virtual ushort OptInDisplayTimeout
        {
            get
            {
                return ushort.Parse(this["OptInDisplayTimeout"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("OptInDisplayTimeout", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveOptInRequired()
        {
            RemoveField("OptInRequired");
        }

        public virtual bool OptInRequiredExist
        {
            get
            {
                return ContainsField("OptInRequired");
            }
        }

        [CimField(false, false)]
        public virtual uint OptInRequired
        {
            get
            {
                return uint.Parse(this["OptInRequired"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("OptInRequired", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveOptInState()
        {
            RemoveField("OptInState");
        }

        public virtual bool OptInStateExist
        {
            get
            {
                return ContainsField("OptInState");
            }
        }

        [CimField(false, false)]
        public virtual uint OptInState
        {
            get
            {
                return uint.Parse(this["OptInState"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("OptInState", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual uint StartOptIn()
        {
            StartOptIn_INPUT input = new StartOptIn_INPUT(XmlNamespace);
            StartOptIn_OUTPUT output;
            uint returnValue = Invoke("StartOptIn", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class StartOptIn_INPUT : CimParams
        {
            public StartOptIn_INPUT(string ns)
                : base(ns)
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class StartOptIn_OUTPUT : CimParams
        {
            public StartOptIn_OUTPUT()
                : base("")
            {
            }
        }

        public virtual uint CancelOptIn()
        {
            CancelOptIn_INPUT input = new CancelOptIn_INPUT(XmlNamespace);
            CancelOptIn_OUTPUT output;
            uint returnValue = Invoke("CancelOptIn", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class CancelOptIn_INPUT : CimParams
        {
            public CancelOptIn_INPUT(string ns)
                : base(ns)
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class CancelOptIn_OUTPUT : CimParams
        {
            public CancelOptIn_OUTPUT()
                : base("")
            {
            }
        }

        public virtual uint SendOptInCode(uint? inOptInCode)
        {
            SendOptInCode_INPUT input = new SendOptInCode_INPUT(XmlNamespace);
            if (inOptInCode.HasValue)
            {
                input.OptInCode = inOptInCode.Value;
            }
            SendOptInCode_OUTPUT output;
            uint returnValue = Invoke("SendOptInCode", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class SendOptInCode_INPUT : CimParams
        {
            public SendOptInCode_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual uint OptInCode
            {
                set
                {
                    SetOrAddField("OptInCode", value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_OptInService", IsNullable = false)]
        private class SendOptInCode_OUTPUT : CimParams
        {
            public SendOptInCode_OUTPUT()
                : base("")
            {
            }
        }

        public static Collection<IPS_OptInService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_OptInService>(CimBase.Enumerate<IPS_OptInService>(client, cimKeys));
        }

        public static Collection<IPS_OptInService> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_OptInService>(CimBase.Enumerate<IPS_OptInService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_OptInService>(client);
        }


        /// <summary>
        /// Keys that pick IPS_OptInService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
