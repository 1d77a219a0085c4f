using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_MediaAccessDevice, a device that reads or writes media, with its capabilities
    /// and maximum media size.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MediaAccessDevice")]
    [XmlRootAttribute("CIM_MediaAccessDevice", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MediaAccessDevice", IsNullable = false)]
    public class CIM_MediaAccessDevice : CIM_LogicalDevice
    {
        public CIM_MediaAccessDevice()
        {
        }

        public CIM_MediaAccessDevice(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_MediaAccessDevice(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveCapabilities()
        {
            RemoveField("Capabilities");
        }

        public virtual bool CapabilitiesExist
        {
            get
            {
                return ContainsField("Capabilities");
            }
        }

        [CimField(false, false)]
        public virtual ushort[] Capabilities
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<ushort>(this["Capabilities"]);
            }
            set
            {
                SetOrAddField("Capabilities", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public virtual void RemoveMaxMediaSize()
        {
            RemoveField("MaxMediaSize");
        }

        public virtual bool MaxMediaSizeExist
        {
            get
            {
                return ContainsField("MaxMediaSize");
            }
        }

        [CimField(false, false)]
        public virtual ulong MaxMediaSize
        {
            get
            {
                return ulong.Parse(this["MaxMediaSize"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("MaxMediaSize", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_MediaAccessDevice> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_MediaAccessDevice>(CimBase.Enumerate<CIM_MediaAccessDevice>(client, cimKeys));
        }

        public static Collection<CIM_MediaAccessDevice> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_MediaAccessDevice>(CimBase.Enumerate<CIM_MediaAccessDevice>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_MediaAccessDevice>(client);
        }


        /// <summary>
        /// Keys that pick CIM_MediaAccessDevice instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalDevice.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
