using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_BIOSElement, the BIOS of a system with its manufacturer, version and release
    /// date.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BIOSElement")]
    [XmlRootAttribute("CIM_BIOSElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BIOSElement", IsNullable = false)]
    public class CIM_BIOSElement : CIM_LogicalElement
    {
        public CIM_BIOSElement()
        {
        }

        public CIM_BIOSElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_BIOSElement(IWSManClient client)
            : base(client)
        {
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

        public virtual void RemoveReleaseDate()
        {
            RemoveField("ReleaseDate");
        }

        public virtual bool ReleaseDateExist
        {
            get
            {
                return ContainsField("ReleaseDate");
            }
        }

        [CimField(false, false)]
        public virtual CimDateTime ReleaseDate
        {
            get
            {
                return CimDateTime.Parse(this["ReleaseDate"][0]);
            }
            set
            {
                SetOrAddField("ReleaseDate", value.ToString());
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

        public static Collection<CIM_BIOSElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_BIOSElement>(CimBase.Enumerate<CIM_BIOSElement>(client, cimKeys));
        }

        public static Collection<CIM_BIOSElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_BIOSElement>(CimBase.Enumerate<CIM_BIOSElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_BIOSElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_BIOSElement instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
