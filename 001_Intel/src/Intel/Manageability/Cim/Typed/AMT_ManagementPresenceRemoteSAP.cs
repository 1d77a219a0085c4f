using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_ManagementPresenceRemoteSAP, a management presence server the firmware
    /// connects to for remote access.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ManagementPresenceRemoteSAP")]
    [XmlRootAttribute("AMT_ManagementPresenceRemoteSAP", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ManagementPresenceRemoteSAP", IsNullable = false)]
    public class AMT_ManagementPresenceRemoteSAP : CIM_RemoteServiceAccessPoint
    {
        public AMT_ManagementPresenceRemoteSAP()
        {
        }

        public AMT_ManagementPresenceRemoteSAP(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_ManagementPresenceRemoteSAP(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<AMT_ManagementPresenceRemoteSAP> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_ManagementPresenceRemoteSAP>(CimBase.Enumerate<AMT_ManagementPresenceRemoteSAP>(client, cimKeys));
        }

        public static Collection<AMT_ManagementPresenceRemoteSAP> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_ManagementPresenceRemoteSAP>(CimBase.Enumerate<AMT_ManagementPresenceRemoteSAP>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_ManagementPresenceRemoteSAP>(client);
        }


        /// <summary>
        /// Keys that pick AMT_ManagementPresenceRemoteSAP instances.
        /// </summary>
        public new class CimKeys : CIM_RemoteServiceAccessPoint.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
