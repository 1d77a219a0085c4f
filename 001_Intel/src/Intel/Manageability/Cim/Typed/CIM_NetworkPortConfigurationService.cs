using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_NetworkPortConfigurationService, the service that configures network ports.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPortConfigurationService")]
    [XmlRootAttribute("CIM_NetworkPortConfigurationService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_NetworkPortConfigurationService", IsNullable = false)]
    public class CIM_NetworkPortConfigurationService : CIM_Service
    {
        public CIM_NetworkPortConfigurationService()
        {
        }

        public CIM_NetworkPortConfigurationService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_NetworkPortConfigurationService(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_NetworkPortConfigurationService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_NetworkPortConfigurationService>(CimBase.Enumerate<CIM_NetworkPortConfigurationService>(client, cimKeys));
        }

        public static Collection<CIM_NetworkPortConfigurationService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_NetworkPortConfigurationService>(CimBase.Enumerate<CIM_NetworkPortConfigurationService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_NetworkPortConfigurationService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_NetworkPortConfigurationService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
