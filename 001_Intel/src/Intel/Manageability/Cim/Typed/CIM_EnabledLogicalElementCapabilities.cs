using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_EnabledLogicalElementCapabilities, the capabilities of an enabled logical
    /// element.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElementCapabilities")]
    [XmlRootAttribute("CIM_EnabledLogicalElementCapabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElementCapabilities", IsNullable = false)]
    public class CIM_EnabledLogicalElementCapabilities : CIM_Capabilities
    {
        public CIM_EnabledLogicalElementCapabilities()
        {
        }

        public CIM_EnabledLogicalElementCapabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_EnabledLogicalElementCapabilities(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_EnabledLogicalElementCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_EnabledLogicalElementCapabilities>(CimBase.Enumerate<CIM_EnabledLogicalElementCapabilities>(client, cimKeys));
        }

        public static Collection<CIM_EnabledLogicalElementCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_EnabledLogicalElementCapabilities>(CimBase.Enumerate<CIM_EnabledLogicalElementCapabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_EnabledLogicalElementCapabilities>(client);
        }


        /// <summary>
        /// Keys that pick CIM_EnabledLogicalElementCapabilities instances.
        /// </summary>
        public new class CimKeys : CIM_Capabilities.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
