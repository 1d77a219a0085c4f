using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_CredentialManagementService, the service that issues and manages credentials.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_CredentialManagementService")]
    [XmlRootAttribute("CIM_CredentialManagementService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_CredentialManagementService", IsNullable = false)]
    public class CIM_CredentialManagementService : CIM_SecurityService
    {
        public CIM_CredentialManagementService()
        {
        }

        public CIM_CredentialManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_CredentialManagementService(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_CredentialManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_CredentialManagementService>(CimBase.Enumerate<CIM_CredentialManagementService>(client, cimKeys));
        }

        public static Collection<CIM_CredentialManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_CredentialManagementService>(CimBase.Enumerate<CIM_CredentialManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_CredentialManagementService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_CredentialManagementService instances.
        /// </summary>
        public new class CimKeys : CIM_SecurityService.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
