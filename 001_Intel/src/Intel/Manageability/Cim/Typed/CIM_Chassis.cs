using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Chassis, the enclosure of a system.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Chassis")]
    [XmlRootAttribute("CIM_Chassis", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Chassis", IsNullable = false)]
    public class CIM_Chassis : CIM_PhysicalPackage
    {
        public CIM_Chassis()
        {
        }

        public CIM_Chassis(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Chassis(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Chassis> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Chassis>(CimBase.Enumerate<CIM_Chassis>(client, cimKeys));
        }

        public static Collection<CIM_Chassis> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Chassis>(CimBase.Enumerate<CIM_Chassis>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Chassis>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Chassis instances.
        /// </summary>
        public new class CimKeys : CIM_PhysicalPackage.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
