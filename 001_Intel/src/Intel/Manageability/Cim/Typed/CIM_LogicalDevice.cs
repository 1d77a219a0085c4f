using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_LogicalDevice, a device of a system, named by its system, its class and
    /// DeviceID.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogicalDevice")]
    [XmlRootAttribute("CIM_LogicalDevice", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogicalDevice", IsNullable = false)]
    public class CIM_LogicalDevice : CIM_EnabledLogicalElement
    {
        public CIM_LogicalDevice()
        {
        }

        public CIM_LogicalDevice(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_LogicalDevice(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public virtual string CreationClassName
        {
            get
            {
                return GetField("CreationClassName")[0];
            }
            set
            {
                SetOrAddField("CreationClassName", value);
            }
        }

        [CimField(true, true)]
        public virtual string DeviceID
        {
            get
            {
                return GetField("DeviceID")[0];
            }
            set
            {
                SetOrAddField("DeviceID", value);
            }
        }

        [CimField(true, true)]
        public virtual string SystemCreationClassName
        {
            get
            {
                return GetField("SystemCreationClassName")[0];
            }
            set
            {
                SetOrAddField("SystemCreationClassName", value);
            }
        }

        [CimField(true, true)]
        public virtual string SystemName
        {
            get
            {
                return GetField("SystemName")[0];
            }
            set
            {
                SetOrAddField("SystemName", value);
            }
        }

        public static Collection<CIM_LogicalDevice> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_LogicalDevice>(CimBase.Enumerate<CIM_LogicalDevice>(client, cimKeys));
        }

        public static Collection<CIM_LogicalDevice> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_LogicalDevice>(CimBase.Enumerate<CIM_LogicalDevice>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_LogicalDevice>(client);
        }


        /// <summary>
        /// Keys that pick CIM_LogicalDevice instances.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string CreationClassName
            {
                get
                {
                    return GetKey("CreationClassName");
                }
                set
                {
                    SetOrAddKey("CreationClassName", value);
                }
            }

            public virtual string DeviceID
            {
                get
                {
                    return GetKey("DeviceID");
                }
                set
                {
                    SetOrAddKey("DeviceID", value);
                }
            }

            public virtual string SystemCreationClassName
            {
                get
                {
                    return GetKey("SystemCreationClassName");
                }
                set
                {
                    SetOrAddKey("SystemCreationClassName", value);
                }
            }

            public virtual string SystemName
            {
                get
                {
                    return GetKey("SystemName");
                }
                set
                {
                    SetOrAddKey("SystemName", value);
                }
            }
        }
    }
}
