using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Chip, an integrated circuit.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Chip")]
    [XmlRootAttribute("CIM_Chip", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Chip", IsNullable = false)]
    public class CIM_Chip : CIM_PhysicalElement
    {
        public CIM_Chip()
        {
        }

        public CIM_Chip(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Chip(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Chip> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Chip>(CimBase.Enumerate<CIM_Chip>(client, cimKeys));
        }

        public static Collection<CIM_Chip> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Chip>(CimBase.Enumerate<CIM_Chip>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Chip>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Chip instances.
        /// </summary>
        public new class CimKeys : CIM_PhysicalElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
