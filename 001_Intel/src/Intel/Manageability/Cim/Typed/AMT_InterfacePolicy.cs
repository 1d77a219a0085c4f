using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_InterfacePolicy, the base of the firmware policies that apply to network
    /// interfaces.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_InterfacePolicy")]
    [XmlRootAttribute("AMT_InterfacePolicy", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_InterfacePolicy", IsNullable = false)]
    public class AMT_InterfacePolicy : CIM_ManagedElement
    {
        public AMT_InterfacePolicy()
        {
        }

        public AMT_InterfacePolicy(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_InterfacePolicy(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<AMT_InterfacePolicy> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_InterfacePolicy>(CimBase.Enumerate<AMT_InterfacePolicy>(client, cimKeys));
        }

        public static Collection<AMT_InterfacePolicy> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_InterfacePolicy>(CimBase.Enumerate<AMT_InterfacePolicy>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_InterfacePolicy>(client);
        }


        /// <summary>
        /// Keys that pick AMT_InterfacePolicy instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
