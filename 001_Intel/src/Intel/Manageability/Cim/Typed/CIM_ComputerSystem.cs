using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ComputerSystem, a computer system, named by its class and Name (the managed
    /// host is "ManagedSystem").
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem")]
    [XmlRootAttribute("CIM_ComputerSystem", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem", IsNullable = false)]
    public class CIM_ComputerSystem : CIM_EnabledLogicalElement
    {
        public CIM_ComputerSystem()
        {
        }

        public CIM_ComputerSystem(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ComputerSystem(IWSManClient client)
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
        public override string Name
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

        public static Collection<CIM_ComputerSystem> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ComputerSystem>(CimBase.Enumerate<CIM_ComputerSystem>(client, cimKeys));
        }

        public static Collection<CIM_ComputerSystem> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ComputerSystem>(CimBase.Enumerate<CIM_ComputerSystem>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ComputerSystem>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ComputerSystem instances.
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

            public virtual string Name
            {
                get
                {
                    return GetKey("Name");
                }
                set
                {
                    SetOrAddKey("Name", value);
                }
            }
        }
    }
}
