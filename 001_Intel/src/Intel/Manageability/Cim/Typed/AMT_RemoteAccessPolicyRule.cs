using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_RemoteAccessPolicyRule, a rule that says when the firmware opens a remote
    /// access connection to its management presence servers.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_RemoteAccessPolicyRule")]
    [XmlRootAttribute("AMT_RemoteAccessPolicyRule", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_RemoteAccessPolicyRule", IsNullable = false)]
    public class AMT_RemoteAccessPolicyRule : CIM_PolicyRule
    {
        public AMT_RemoteAccessPolicyRule()
        {
        }

        public AMT_RemoteAccessPolicyRule(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_RemoteAccessPolicyRule(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<AMT_RemoteAccessPolicyRule> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_RemoteAccessPolicyRule>(CimBase.Enumerate<AMT_RemoteAccessPolicyRule>(client, cimKeys));
        }

        public static Collection<AMT_RemoteAccessPolicyRule> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_RemoteAccessPolicyRule>(CimBase.Enumerate<AMT_RemoteAccessPolicyRule>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_RemoteAccessPolicyRule>(client);
        }


        /// <summary>
        /// Keys that pick AMT_RemoteAccessPolicyRule instances.
        /// </summary>
        public new class CimKeys : CIM_PolicyRule.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
