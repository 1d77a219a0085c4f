using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_NetworkPort, a network port with its speeds, port type and addresses.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPort")]
    [XmlRootAttribute("CIM_NetworkPort", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPort", IsNullable = false)]
    public class CIM_NetworkPort : CIM_LogicalDevice
    {
        public CIM_NetworkPort()
        {
        }

        public CIM_NetworkPort(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_NetworkPort(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveMaxSpeed()
        {
            RemoveField("MaxSpeed");
        }

        public virtual bool MaxSpeedExist
        {
            get
            {
                return ContainsField("MaxSpeed");
            }
        }

        [CimField(false, false)]
        public virtual ulong MaxSpeed
        {
            get
            {
                return ulong.Parse(this["MaxSpeed"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("MaxSpeed", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveNetworkAddresses()
        {
            RemoveField("NetworkAddresses");
        }

        public virtual bool NetworkAddressesExist
        {
            get
            {
                return ContainsField("NetworkAddresses");
            }
        }

        [CimField(false, false)]
        public virtual string[] NetworkAddresses
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<string>(this["NetworkAddresses"]);
            }
            set
            {
                SetOrAddField("NetworkAddresses", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public virtual void RemovePermanentAddress()
        {
            RemoveField("PermanentAddress");
        }

        public virtual bool PermanentAddressExist
        {
            get
            {
                return ContainsField("PermanentAddress");
            }
        }

        [CimField(false, false)]
        public virtual string PermanentAddress
        {
            get
            {
                return GetField("PermanentAddress")[0];
            }
            set
            {
                SetOrAddField("PermanentAddress", value);
            }
        }

        public virtual void RemovePortType()
        {
            RemoveField("PortType");
        }

        public virtual bool PortTypeExist
        {
            get
            {
                return ContainsField("PortType");
            }
        }

        [CimField(false, false)]
        public virtual ushort PortType
        {
            get
            {
                return ushort.Parse(this["PortType"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("PortType", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSpeed()
        {
            RemoveField("Speed");
        }

        public virtual bool SpeedExist
        {
            get
            {
                return ContainsField("Speed");
            }
        }

        [CimField(false, false)]
        public virtual ulong Speed
        {
            get
            {
                return ulong.Parse(this["Speed"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Speed", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_NetworkPort> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_NetworkPort>(CimBase.Enumerate<CIM_NetworkPort>(client, cimKeys));
        }

        public static Collection<CIM_NetworkPort> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_NetworkPort>(CimBase.Enumerate<CIM_NetworkPort>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_NetworkPort>(client);
        }


        /// <summary>
        /// Keys that pick CIM_NetworkPort instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalDevice.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
