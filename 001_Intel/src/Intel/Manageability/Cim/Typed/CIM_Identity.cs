using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Identity, a security principal; InstanceID is its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Identity")]
    [XmlRootAttribute("CIM_Identity", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Identity", IsNullable = false)]
    public class CIM_Identity : CIM_ManagedElement
    {
        public CIM_Identity()
        {
        }

        public CIM_Identity(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Identity(IWSManClient client)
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

        public static Collection<CIM_Identity> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Identity>(CimBase.Enumerate<CIM_Identity>(client, cimKeys));
        }

        public static Collection<CIM_Identity> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Identity>(CimBase.Enumerate<CIM_Identity>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Identity>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Identity instances.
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
