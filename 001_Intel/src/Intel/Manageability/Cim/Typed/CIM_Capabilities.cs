using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Capabilities, the abilities of a managed element; InstanceID is its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Capabilities")]
    [XmlRootAttribute("CIM_Capabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Capabilities", IsNullable = false)]
    public class CIM_Capabilities : CIM_ManagedElement
    {
        public CIM_Capabilities()
        {
        }

        public CIM_Capabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Capabilities(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public override string InstanceID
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

        public static Collection<CIM_Capabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Capabilities>(CimBase.Enumerate<CIM_Capabilities>(client, cimKeys));
        }

        public static Collection<CIM_Capabilities> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Capabilities>(CimBase.Enumerate<CIM_Capabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Capabilities>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Capabilities instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string InstanceID
            {
                get
                {
                    return GetKey("InstanceID");
                }
                set
                {
                    SetOrAddKey("InstanceID", value);
                }
            }
        }
    }
}
