namespace Intel.Manageability.Cim.Typed
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Xml.Serialization;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// Typed wrapper for the interface policy of agent presence; only Enabled is added to the base
    /// policy.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceInterfacePolicy")]
    [XmlRootAttribute("AMT_AgentPresenceInterfacePolicy", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceInterfacePolicy", IsNullable = false)]
    [System.SerializableAttribute]
    public class AMT_AgentPresenceInterfacePolicy : AMT_InterfacePolicy
    {
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public AMT_AgentPresenceInterfacePolicy() { }

        /// <summary>
        /// Constructor using XML fragment
        /// </summary>
        /// <param name="xml">XML representation of CIM object</param>
        public AMT_AgentPresenceInterfacePolicy(string xml) : base(null as IWSManClient) { this.Deserialize(xml); }

        /// <summary>
        /// Constructor to be used when enumerating objects
        /// </summary>
        public AMT_AgentPresenceInterfacePolicy(IWSManClient client) : base(client) { }

        /// <summary>
        /// Remove Enabled property
        /// </summary>
        public virtual void RemoveEnabled() { this.RemoveField("Enabled"); }
        /// <summary>
        /// Checks for existence of Enabled property
        /// </summary>
        public virtual bool EnabledExist { get { return this.ContainsField("Enabled"); } }
        /// <summary>
        /// Optional field; reading it while absent fails, so check EnabledExist first.
        /// </summary>
        [CimField(false, false)]
        public virtual bool Enabled
        {
            get { return bool.Parse(this["Enabled"][0]); }
            // Lowercased so the wire value is "true" or "false" and not "True" or "False".
            set { this.SetOrAddField("Enabled", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Typed enumerate filtered by keys; it hides the base version.
        /// </summary>
        public static new Collection<AMT_AgentPresenceInterfacePolicy> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_AgentPresenceInterfacePolicy>(CimBase.Enumerate<AMT_AgentPresenceInterfacePolicy>(client, cimKeys));
        }

        public static new Collection<AMT_AgentPresenceInterfacePolicy> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_AgentPresenceInterfacePolicy>(CimBase.Enumerate<AMT_AgentPresenceInterfacePolicy>(client));
        }

        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_AgentPresenceInterfacePolicy>(client);
        }

        /// <summary>
        /// Adds no keys; the base interface policy keys are used.
        /// </summary>
        new public class CimKeys : Intel.Manageability.Cim.Typed.AMT_InterfacePolicy.CimKeys
        {
            /// <summary>
            /// Construct a CimKeys object containing key/value pairs which uniquely identifies CIM element instance
            /// </summary>
            public CimKeys() { }
        }
    }
}
