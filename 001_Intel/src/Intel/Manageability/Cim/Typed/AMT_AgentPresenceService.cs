namespace Intel.Manageability.Cim.Typed
{
    using System.Collections.ObjectModel;
    using System.Xml.Serialization;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// Typed wrapper for the agent presence service; it adds no fields or methods beyond typed
    /// enumerate and delete.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceService")]
    [XmlRootAttribute("AMT_AgentPresenceService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceService", IsNullable = false)]
    [System.SerializableAttribute]
    public class AMT_AgentPresenceService : CIM_Service
    {
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public AMT_AgentPresenceService() { }

        /// <summary>
        /// Constructor using XML fragment
        /// </summary>
        /// <param name="xml">XML representation of CIM object</param>
        public AMT_AgentPresenceService(string xml) : base(null as IWSManClient) { this.Deserialize(xml); }

        /// <summary>
        /// Constructor to be used when enumerating objects
        /// </summary>
        public AMT_AgentPresenceService(IWSManClient client) : base(client) { }

        /// <summary>
        /// Returns a typed collection of the instances that match the keys.
        /// </summary>
        public static new Collection<AMT_AgentPresenceService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_AgentPresenceService>(CimBase.Enumerate<AMT_AgentPresenceService>(client, cimKeys));
        }

        public static new Collection<AMT_AgentPresenceService> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_AgentPresenceService>(CimBase.Enumerate<AMT_AgentPresenceService>(client));
        }

        /// <summary>
        /// Deletes by type with no keys.
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_AgentPresenceService>(client);
        }

        /// <summary>
        /// Adds no keys; the base service keys identify the instance.
        /// </summary>
        new public class CimKeys : Intel.Manageability.Cim.Typed.CIM_Service.CimKeys
        {
            /// <summary>
            /// Construct a CimKeys object containing key/value pairs which uniquely identifies CIM element instance
            /// </summary>
            public CimKeys() { }
        }
    }
}
