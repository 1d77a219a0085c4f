using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PhysicalElement, a physical component with its manufacturer, model, serial and
    /// part numbers; CreationClassName and Tag are its keys.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalElement")]
    [XmlRootAttribute("CIM_PhysicalElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalElement", IsNullable = false)]
    public class CIM_PhysicalElement : CIM_ManagedSystemElement
    {
        public CIM_PhysicalElement()
        {
        }

        public CIM_PhysicalElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PhysicalElement(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveCanBeFRUed()
        {
            RemoveField("CanBeFRUed");
        }

        public virtual bool CanBeFRUedExist
        {
            get
            {
                return ContainsField("CanBeFRUed");
            }
        }

        [CimField(false, false)]
        public virtual bool CanBeFRUed
        {
            get
            {
                return bool.Parse(this["CanBeFRUed"][0]);
            }
            set
            {
                SetOrAddField("CanBeFRUed", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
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

        public virtual void RemoveManufacturer()
        {
            RemoveField("Manufacturer");
        }

        public virtual bool ManufacturerExist
        {
            get
            {
                return ContainsField("Manufacturer");
            }
        }

        [CimField(false, false)]
        public virtual string Manufacturer
        {
            get
            {
                return GetField("Manufacturer")[0];
            }
            set
            {
                SetOrAddField("Manufacturer", value);
            }
        }

        public virtual void RemoveModel()
        {
            RemoveField("Model");
        }

        public virtual bool ModelExist
        {
            get
            {
                return ContainsField("Model");
            }
        }

        [CimField(false, false)]
        public virtual string Model
        {
            get
            {
                return GetField("Model")[0];
            }
            set
            {
                SetOrAddField("Model", value);
            }
        }

        public virtual void RemovePartNumber()
        {
            RemoveField("PartNumber");
        }

        public virtual bool PartNumberExist
        {
            get
            {
                return ContainsField("PartNumber");
            }
        }

        [CimField(false, false)]
        public virtual string PartNumber
        {
            get
            {
                return GetField("PartNumber")[0];
            }
            set
            {
                SetOrAddField("PartNumber", value);
            }
        }

        public virtual void RemoveSerialNumber()
        {
            RemoveField("SerialNumber");
        }

        public virtual bool SerialNumberExist
        {
            get
            {
                return ContainsField("SerialNumber");
            }
        }

        [CimField(false, false)]
        public virtual string SerialNumber
        {
            get
            {
                return GetField("SerialNumber")[0];
            }
            set
            {
                SetOrAddField("SerialNumber", value);
            }
        }

        [CimField(true, true)]
        public virtual string Tag
        {
            get
            {
                return GetField("Tag")[0];
            }
            set
            {
                SetOrAddField("Tag", value);
            }
        }

        public virtual void RemoveVersion()
        {
            RemoveField("Version");
        }

        public virtual bool VersionExist
        {
            get
            {
                return ContainsField("Version");
            }
        }

        [CimField(false, false)]
        public virtual string Version
        {
            get
            {
                return GetField("Version")[0];
            }
            set
            {
                SetOrAddField("Version", value);
            }
        }

        public static Collection<CIM_PhysicalElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PhysicalElement>(CimBase.Enumerate<CIM_PhysicalElement>(client, cimKeys));
        }

        public static Collection<CIM_PhysicalElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PhysicalElement>(CimBase.Enumerate<CIM_PhysicalElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PhysicalElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PhysicalElement instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedSystemElement.CimKeys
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

            public virtual string Tag
            {
                get
                {
                    return GetKey("Tag");
                }
                set
                {
                    SetOrAddKey("Tag", value);
                }
            }
        }
    }
}
