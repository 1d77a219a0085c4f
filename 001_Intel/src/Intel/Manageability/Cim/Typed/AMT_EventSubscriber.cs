/*
 * Adds no fields of its own to CIM_RemotePort. It supplies the XML type mapping, three
 * constructors, and static Enumerate and Delete helpers that call the generic base methods with
 * this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventSubscriber")]
    [XmlRootAttribute("AMT_EventSubscriber", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventSubscriber", IsNullable=false)]
    public class AMT_EventSubscriber : CIM_RemotePort
    {
        public AMT_EventSubscriber(){}

        /// <summary>
        /// Constructs the base with a null client, then Deserialize, so the fields come only from
        /// the XML text.
        /// </summary>
        public AMT_EventSubscriber(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        public AMT_EventSubscriber(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}



        public static Collection<AMT_EventSubscriber> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_EventSubscriber>(Enumerate<AMT_EventSubscriber>(client, cimKeys));
        }

        public static Collection<AMT_EventSubscriber> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_EventSubscriber>(Enumerate<AMT_EventSubscriber>(client));
        }

        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_EventSubscriber>(client);
        }

        /// <summary>
        /// The CimKeys subclass is empty, so the keys are those of CIM_RemotePort.CimKeys.
        /// </summary>
        public new class CimKeys : CIM_RemotePort.CimKeys
        {
        }
    }
}
