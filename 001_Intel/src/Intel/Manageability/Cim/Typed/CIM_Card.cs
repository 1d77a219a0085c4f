using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Card, a board (such as the motherboard) that holds components.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Card")]
    [XmlRootAttribute("CIM_Card", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Card", IsNullable = false)]
    public class CIM_Card : CIM_PhysicalPackage
    {
        public CIM_Card()
        {
        }

        public CIM_Card(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Card(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Card> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Card>(CimBase.Enumerate<CIM_Card>(client, cimKeys));
        }

        public static Collection<CIM_Card> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Card>(CimBase.Enumerate<CIM_Card>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Card>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Card instances.
        /// </summary>
        public new class CimKeys : CIM_PhysicalPackage.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
