using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ManagedElement, the root of the CIM class hierarchy: the description, user-
    /// friendly name and instance identifier that every managed element may have.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ManagedElement")]
    [XmlRootAttribute("CIM_ManagedElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ManagedElement", IsNullable = false)]
    public class CIM_ManagedElement : CimBase
    {
        public CIM_ManagedElement()
        {
        }

        public CIM_ManagedElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ManagedElement(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveDescription()
        {
            RemoveField("Description");
        }

        public virtual bool DescriptionExist
        {
            get
            {
                return ContainsField("Description");
            }
        }

        [CimField(false, false)]
        public virtual string Description
        {
            get
            {
                return GetField("Description")[0];
            }
            set
            {
                SetOrAddField("Description", value);
            }
        }

        public virtual void RemoveElementName()
        {
            RemoveField("ElementName");
        }

        public virtual bool ElementNameExist
        {
            get
            {
                return ContainsField("ElementName");
            }
        }

        [CimField(false, false)]
        public virtual string ElementName
        {
            get
            {
                return GetField("ElementName")[0];
            }
            set
            {
                SetOrAddField("ElementName", value);
            }
        }

        public virtual void RemoveInstanceID()
        {
            RemoveField("InstanceID");
        }

        public virtual bool InstanceIDExist
        {
            get
            {
                return ContainsField("InstanceID");
            }
        }

        [CimField(false, false)]
        public virtual string InstanceID
        {
            get
            {
                return GetField("InstanceID")[0];
            }
            set
            {
                SetOrAddField("InstanceID", value);
            }
        }

        public static Collection<CIM_ManagedElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ManagedElement>(CimBase.Enumerate<CIM_ManagedElement>(client, cimKeys));
        }

        public static Collection<CIM_ManagedElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ManagedElement>(CimBase.Enumerate<CIM_ManagedElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ManagedElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ManagedElement instances.
        /// </summary>
        public class CimKeys : CimBase.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
