using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_HTTPProxyService, the service that adds the HTTP proxies the firmware uses for
    /// remote access.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyService")]
    [XmlRootAttribute("IPS_HTTPProxyService", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyService", IsNullable = false)]
    public class IPS_HTTPProxyService : CIM_Service
    {
        public IPS_HTTPProxyService()
        {
        }

        public IPS_HTTPProxyService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_HTTPProxyService(IWSManClient client)
            : base(client)
        {
        }

        public virtual uint AddProxyAccessPoint(string inAccessInfo, ushort? inInfoFormat, ushort? inPort, string inNetworkDnsSuffix)
        {
            AddProxyAccessPoint_INPUT input = new AddProxyAccessPoint_INPUT(XmlNamespace);
            if (inAccessInfo != null)
            {
                input.AccessInfo = inAccessInfo;
            }
            if (inInfoFormat.HasValue)
            {
                input.InfoFormat = inInfoFormat.Value;
            }
            if (inPort.HasValue)
            {
                input.Port = inPort.Value;
            }
            if (inNetworkDnsSuffix != null)
            {
                input.NetworkDnsSuffix = inNetworkDnsSuffix;
            }
            AddProxyAccessPoint_OUTPUT output;
            uint returnValue = Invoke("AddProxyAccessPoint", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyService", IsNullable = false)]
        private class AddProxyAccessPoint_INPUT : CimParams
        {
            public AddProxyAccessPoint_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual string AccessInfo
            {
                set
                {
                    SetOrAddField("AccessInfo", value);
                }
            }

            [CimField(false, true)]
            public virtual ushort InfoFormat
            {
                set
                {
                    SetOrAddField("InfoFormat", value.ToString(CultureInfo.InvariantCulture));
                }
            }

            [CimField(false, true)]
            public virtual ushort Port
            {
                set
                {
                    SetOrAddField("Port", value.ToString(CultureInfo.InvariantCulture));
                }
            }

            [CimField(false, true)]
            public virtual string NetworkDnsSuffix
            {
                set
                {
                    SetOrAddField("NetworkDnsSuffix", value);
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyService", IsNullable = false)]
        private class AddProxyAccessPoint_OUTPUT : CimParams
        {
            public AddProxyAccessPoint_OUTPUT()
                : base("")
            {
            }
        }

        public static Collection<IPS_HTTPProxyService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_HTTPProxyService>(CimBase.Enumerate<IPS_HTTPProxyService>(client, cimKeys));
        }

        public static Collection<IPS_HTTPProxyService> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_HTTPProxyService>(CimBase.Enumerate<IPS_HTTPProxyService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_HTTPProxyService>(client);
        }


        /// <summary>
        /// Keys that pick IPS_HTTPProxyService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
