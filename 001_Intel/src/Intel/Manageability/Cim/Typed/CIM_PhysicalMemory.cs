using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PhysicalMemory, a memory module with its capacity, speed, type and form
    /// factor.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalMemory")]
    [XmlRootAttribute("CIM_PhysicalMemory", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalMemory", IsNullable = false)]
    public class CIM_PhysicalMemory : CIM_Chip
    {
        public CIM_PhysicalMemory()
        {
        }

        public CIM_PhysicalMemory(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PhysicalMemory(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveBankLabel()
        {
            RemoveField("BankLabel");
        }

        public virtual bool BankLabelExist
        {
            get
            {
                return ContainsField("BankLabel");
            }
        }

        [CimField(false, false)]
        public virtual string BankLabel
        {
            get
            {
                return GetField("BankLabel")[0];
            }
            set
            {
                SetOrAddField("BankLabel", value);
            }
        }

        public virtual void RemoveCapacity()
        {
            RemoveField("Capacity");
        }

        public virtual bool CapacityExist
        {
            get
            {
                return ContainsField("Capacity");
            }
        }

        [CimField(false, false)]
        public virtual ulong Capacity
        {
            get
            {
                return ulong.Parse(this["Capacity"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Capacity", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveFormFactor()
        {
            RemoveField("FormFactor");
        }

        public virtual bool FormFactorExist
        {
            get
            {
                return ContainsField("FormFactor");
            }
        }

        [CimField(false, false)]
        public virtual ushort FormFactor
        {
            get
            {
                return ushort.Parse(this["FormFactor"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("FormFactor", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveMemoryType()
        {
            RemoveField("MemoryType");
        }

        public virtual bool MemoryTypeExist
        {
            get
            {
                return ContainsField("MemoryType");
            }
        }

        [CimField(false, false)]
        public virtual ushort MemoryType
        {
            get
            {
                return ushort.Parse(this["MemoryType"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("MemoryType", value.ToString(CultureInfo.InvariantCulture));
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
        public virtual uint Speed
        {
            get
            {
                return uint.Parse(this["Speed"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Speed", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_PhysicalMemory> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PhysicalMemory>(CimBase.Enumerate<CIM_PhysicalMemory>(client, cimKeys));
        }

        public static Collection<CIM_PhysicalMemory> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PhysicalMemory>(CimBase.Enumerate<CIM_PhysicalMemory>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PhysicalMemory>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PhysicalMemory instances.
        /// </summary>
        public new class CimKeys : CIM_Chip.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
