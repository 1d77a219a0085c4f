using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PhysicalPackage, a physical element that holds other physical elements.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalPackage")]
    [XmlRootAttribute("CIM_PhysicalPackage", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PhysicalPackage", IsNullable = false)]
    public class CIM_PhysicalPackage : CIM_PhysicalElement
    {
        public CIM_PhysicalPackage()
        {
        }

        public CIM_PhysicalPackage(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PhysicalPackage(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_PhysicalPackage> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PhysicalPackage>(CimBase.Enumerate<CIM_PhysicalPackage>(client, cimKeys));
        }

        public static Collection<CIM_PhysicalPackage> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PhysicalPackage>(CimBase.Enumerate<CIM_PhysicalPackage>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PhysicalPackage>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PhysicalPackage instances.
        /// </summary>
        public new class CimKeys : CIM_PhysicalElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
