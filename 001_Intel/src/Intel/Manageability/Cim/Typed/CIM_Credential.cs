using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Credential, a credential (such as a certificate) that an element holds.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Credential")]
    [XmlRootAttribute("CIM_Credential", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Credential", IsNullable = false)]
    public class CIM_Credential : CIM_ManagedElement
    {
        public CIM_Credential()
        {
        }

        public CIM_Credential(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Credential(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Credential> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Credential>(CimBase.Enumerate<CIM_Credential>(client, cimKeys));
        }

        public static Collection<CIM_Credential> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Credential>(CimBase.Enumerate<CIM_Credential>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Credential>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Credential instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
