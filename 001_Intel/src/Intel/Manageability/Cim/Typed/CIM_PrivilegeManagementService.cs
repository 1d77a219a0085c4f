using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PrivilegeManagementService, the service that assigns privileges to identities.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PrivilegeManagementService")]
    [XmlRootAttribute("CIM_PrivilegeManagementService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PrivilegeManagementService", IsNullable = false)]
    public class CIM_PrivilegeManagementService : CIM_SecurityService
    {
        public CIM_PrivilegeManagementService()
        {
        }

        public CIM_PrivilegeManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PrivilegeManagementService(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_PrivilegeManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PrivilegeManagementService>(CimBase.Enumerate<CIM_PrivilegeManagementService>(client, cimKeys));
        }

        public static Collection<CIM_PrivilegeManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PrivilegeManagementService>(CimBase.Enumerate<CIM_PrivilegeManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PrivilegeManagementService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PrivilegeManagementService instances.
        /// </summary>
        public new class CimKeys : CIM_SecurityService.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
