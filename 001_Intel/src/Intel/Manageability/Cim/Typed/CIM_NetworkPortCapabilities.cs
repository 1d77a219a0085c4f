using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_NetworkPortCapabilities, the capabilities of a network port.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPortCapabilities")]
    [XmlRootAttribute("CIM_NetworkPortCapabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPortCapabilities", IsNullable = false)]
    public class CIM_NetworkPortCapabilities : CIM_EnabledLogicalElementCapabilities
    {
        public CIM_NetworkPortCapabilities()
        {
        }

        public CIM_NetworkPortCapabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_NetworkPortCapabilities(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_NetworkPortCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_NetworkPortCapabilities>(CimBase.Enumerate<CIM_NetworkPortCapabilities>(client, cimKeys));
        }

        public static Collection<CIM_NetworkPortCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_NetworkPortCapabilities>(CimBase.Enumerate<CIM_NetworkPortCapabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_NetworkPortCapabilities>(client);
        }


        /// <summary>
        /// Keys that pick CIM_NetworkPortCapabilities instances.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElementCapabilities.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
