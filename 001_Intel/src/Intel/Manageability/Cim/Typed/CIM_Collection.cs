using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Collection, a grouping of managed elements.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Collection")]
    [XmlRootAttribute("CIM_Collection", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Collection", IsNullable = false)]
    public class CIM_Collection : CIM_ManagedElement
    {
        public CIM_Collection()
        {
        }

        public CIM_Collection(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Collection(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Collection> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Collection>(CimBase.Enumerate<CIM_Collection>(client, cimKeys));
        }

        public static Collection<CIM_Collection> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Collection>(CimBase.Enumerate<CIM_Collection>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Collection>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Collection instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
