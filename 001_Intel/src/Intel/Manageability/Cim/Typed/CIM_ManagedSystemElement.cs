using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ManagedSystemElement, the base of the logical and physical elements of a
    /// system: their name and operational status.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ManagedSystemElement")]
    [XmlRootAttribute("CIM_ManagedSystemElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ManagedSystemElement", IsNullable = false)]
    public class CIM_ManagedSystemElement : CIM_ManagedElement
    {
        public CIM_ManagedSystemElement()
        {
        }

        public CIM_ManagedSystemElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ManagedSystemElement(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveName()
        {
            RemoveField("Name");
        }

        public virtual bool NameExist
        {
            get
            {
                return ContainsField("Name");
            }
        }

        [CimField(false, false)]
        public virtual string Name
        {
            get
            {
                return GetField("Name")[0];
            }
            set
            {
                SetOrAddField("Name", value);
            }
        }

        public virtual void RemoveOperationalStatus()
        {
            RemoveField("OperationalStatus");
        }

        public virtual bool OperationalStatusExist
        {
            get
            {
                return ContainsField("OperationalStatus");
            }
        }

        [CimField(false, false)]
        public virtual ushort[] OperationalStatus
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<ushort>(this["OperationalStatus"]);
            }
            set
            {
                SetOrAddField("OperationalStatus", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public static Collection<CIM_ManagedSystemElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ManagedSystemElement>(CimBase.Enumerate<CIM_ManagedSystemElement>(client, cimKeys));
        }

        public static Collection<CIM_ManagedSystemElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ManagedSystemElement>(CimBase.Enumerate<CIM_ManagedSystemElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ManagedSystemElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ManagedSystemElement instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
