using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_HTTPProxyAccessPoint, one HTTP proxy the firmware may use for remote access:
    /// its address, port, DNS suffix and priority.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyAccessPoint")]
    [XmlRootAttribute("IPS_HTTPProxyAccessPoint", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_HTTPProxyAccessPoint", IsNullable = false)]
    public class IPS_HTTPProxyAccessPoint : CIM_RemoteServiceAccessPoint
    {
        public IPS_HTTPProxyAccessPoint()
        {
        }

        public IPS_HTTPProxyAccessPoint(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_HTTPProxyAccessPoint(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveNetworkDnsSuffix()
        {
            RemoveField("NetworkDnsSuffix");
        }

        public virtual bool NetworkDnsSuffixExist
        {
            get
            {
                return ContainsField("NetworkDnsSuffix");
            }
        }

        [CimField(false, false)]
        public virtual string NetworkDnsSuffix
        {
            get
            {
                return GetField("NetworkDnsSuffix")[0];
            }
            set
            {
                SetOrAddField("NetworkDnsSuffix", value);
            }
        }

        public virtual void RemovePort()
        {
            RemoveField("Port");
        }

        public virtual bool PortExist
        {
            get
            {
                return ContainsField("Port");
            }
        }

        [CimField(false, false)]
        public virtual ushort Port
        {
            get
            {
                return ushort.Parse(this["Port"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Port", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemovePriority()
        {
            RemoveField("Priority");
        }

        public virtual bool PriorityExist
        {
            get
            {
                return ContainsField("Priority");
            }
        }

        [CimField(false, false)]
        public virtual ushort Priority
        {
            get
            {
                return ushort.Parse(this["Priority"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Priority", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<IPS_HTTPProxyAccessPoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_HTTPProxyAccessPoint>(CimBase.Enumerate<IPS_HTTPProxyAccessPoint>(client, cimKeys));
        }

        public static Collection<IPS_HTTPProxyAccessPoint> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_HTTPProxyAccessPoint>(CimBase.Enumerate<IPS_HTTPProxyAccessPoint>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_HTTPProxyAccessPoint>(client);
        }


        /// <summary>
        /// Keys that pick IPS_HTTPProxyAccessPoint instances.
        /// </summary>
        public new class CimKeys : CIM_RemoteServiceAccessPoint.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
