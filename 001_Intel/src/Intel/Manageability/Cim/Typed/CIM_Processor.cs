using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Processor, a processor with its family, speeds, status and upgrade method.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Processor")]
    [XmlRootAttribute("CIM_Processor", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Processor", IsNullable = false)]
    public class CIM_Processor : CIM_LogicalDevice
    {
        public CIM_Processor()
        {
        }

        public CIM_Processor(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Processor(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveCPUStatus()
        {
            RemoveField("CPUStatus");
        }

        public virtual bool CPUStatusExist
        {
            get
            {
                return ContainsField("CPUStatus");
            }
        }

        [CimField(false, false)]
        public virtual ushort CPUStatus
        {
            get
            {
                return ushort.Parse(this["CPUStatus"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("CPUStatus", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveCurrentClockSpeed()
        {
            RemoveField("CurrentClockSpeed");
        }

        public virtual bool CurrentClockSpeedExist
        {
            get
            {
                return ContainsField("CurrentClockSpeed");
            }
        }

        [CimField(false, false)]
        public virtual uint CurrentClockSpeed
        {
            get
            {
                return uint.Parse(this["CurrentClockSpeed"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("CurrentClockSpeed", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveFamily()
        {
            RemoveField("Family");
        }

        public virtual bool FamilyExist
        {
            get
            {
                return ContainsField("Family");
            }
        }

        [CimField(false, false)]
        public virtual ushort Family
        {
            get
            {
                return ushort.Parse(this["Family"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Family", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveMaxClockSpeed()
        {
            RemoveField("MaxClockSpeed");
        }

        public virtual bool MaxClockSpeedExist
        {
            get
            {
                return ContainsField("MaxClockSpeed");
            }
        }

        [CimField(false, false)]
        public virtual uint MaxClockSpeed
        {
            get
            {
                return uint.Parse(this["MaxClockSpeed"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("MaxClockSpeed", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveRole()
        {
            RemoveField("Role");
        }

        public virtual bool RoleExist
        {
            get
            {
                return ContainsField("Role");
            }
        }

        [CimField(false, false)]
        public virtual string Role
        {
            get
            {
                return GetField("Role")[0];
            }
            set
            {
                SetOrAddField("Role", value);
            }
        }

        public virtual void RemoveUniqueID()
        {
            RemoveField("UniqueID");
        }

        public virtual bool UniqueIDExist
        {
            get
            {
                return ContainsField("UniqueID");
            }
        }

        [CimField(false, false)]
        public virtual string UniqueID
        {
            get
            {
                return GetField("UniqueID")[0];
            }
            set
            {
                SetOrAddField("UniqueID", value);
            }
        }

        public virtual void RemoveUpgradeMethod()
        {
            RemoveField("UpgradeMethod");
        }

        public virtual bool UpgradeMethodExist
        {
            get
            {
                return ContainsField("UpgradeMethod");
            }
        }

        [CimField(false, false)]
        public virtual ushort UpgradeMethod
        {
            get
            {
                return ushort.Parse(this["UpgradeMethod"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("UpgradeMethod", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_Processor> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Processor>(CimBase.Enumerate<CIM_Processor>(client, cimKeys));
        }

        public static Collection<CIM_Processor> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Processor>(CimBase.Enumerate<CIM_Processor>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Processor>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Processor instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalDevice.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
