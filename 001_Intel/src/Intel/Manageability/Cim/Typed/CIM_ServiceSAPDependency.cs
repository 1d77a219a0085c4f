using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ServiceSAPDependency, the association of a service with the access point it
    /// uses.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceSAPDependency")]
    [XmlRootAttribute("CIM_ServiceSAPDependency", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceSAPDependency", IsNullable = false)]
    public class CIM_ServiceSAPDependency : CIM_Dependency
    {
        public CIM_ServiceSAPDependency()
        {
        }

        public CIM_ServiceSAPDependency(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ServiceSAPDependency(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_ServiceSAPDependency> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ServiceSAPDependency>(CimBase.Enumerate<CIM_ServiceSAPDependency>(client, cimKeys));
        }

        public static Collection<CIM_ServiceSAPDependency> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ServiceSAPDependency>(CimBase.Enumerate<CIM_ServiceSAPDependency>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ServiceSAPDependency>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ServiceSAPDependency instances.
        /// </summary>
        public new class CimKeys : CIM_Dependency.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
