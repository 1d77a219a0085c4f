namespace Intel.Manageability.Cim.Typed
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Xml.Serialization;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// Typed wrapper over the capability limits for agent presence; every field is an optional
    /// unsigned count.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceCapabilities")]
    [XmlRootAttribute("AMT_AgentPresenceCapabilities", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceCapabilities", IsNullable = false)]
    [System.SerializableAttribute]
    public class AMT_AgentPresenceCapabilities : CIM_Capabilities
    {
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public AMT_AgentPresenceCapabilities() { }

        /// <summary>
        /// Constructor using XML fragment
        /// </summary>
        /// <param name="xml">XML representation of CIM object</param>
        public AMT_AgentPresenceCapabilities(string xml) : base(null as IWSManClient) { this.Deserialize(xml); }

        /// <summary>
        /// Constructor to be used when enumerating objects
        /// </summary>
        public AMT_AgentPresenceCapabilities(IWSManClient client) : base(client) { }

        /// <summary>
        /// Remove MaxEacAgents property
        /// </summary>
        public virtual void RemoveMaxEacAgents() { this.RemoveField("MaxEacAgents"); }
        /// <summary>
        /// Checks for existence of MaxEacAgents property
        /// </summary>
        public virtual bool MaxEacAgentsExist { get { return this.ContainsField("MaxEacAgents"); } }
        /// <summary>
        /// All four limits parse with the invariant culture and throw if absent, so callers should
        /// test Exist before reading.
        /// </summary>
        [CimField(false, false)]
        public virtual uint MaxEacAgents
        {
            // The text must fit in uint; for example "4294967296" overflows and throws on read.
            get { return uint.Parse(this["MaxEacAgents"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("MaxEacAgents", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Remove MaxTotalActions property
        /// </summary>
        public virtual void RemoveMaxTotalActions() { this.RemoveField("MaxTotalActions"); }
        /// <summary>
        /// Checks for existence of MaxTotalActions property
        /// </summary>
        public virtual bool MaxTotalActionsExist { get { return this.ContainsField("MaxTotalActions"); } }
        [CimField(false, false)]
        public virtual uint MaxTotalActions
        {
            get { return uint.Parse(this["MaxTotalActions"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("MaxTotalActions", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Remove MaxTotalAgents property
        /// </summary>
        public virtual void RemoveMaxTotalAgents() { this.RemoveField("MaxTotalAgents"); }
        /// <summary>
        /// Checks for existence of MaxTotalAgents property
        /// </summary>
        public virtual bool MaxTotalAgentsExist { get { return this.ContainsField("MaxTotalAgents"); } }
        [CimField(false, false)]
        public virtual uint MaxTotalAgents
        {
            get { return uint.Parse(this["MaxTotalAgents"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("MaxTotalAgents", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Remove MinGuaranteedActionListSize property
        /// </summary>
        public virtual void RemoveMinGuaranteedActionListSize() { this.RemoveField("MinGuaranteedActionListSize"); }
        /// <summary>
        /// Checks for existence of MinGuaranteedActionListSize property
        /// </summary>
        public virtual bool MinGuaranteedActionListSizeExist { get { return this.ContainsField("MinGuaranteedActionListSize"); } }
        [CimField(false, false)]
        public virtual uint MinGuaranteedActionListSize
        {
            get { return uint.Parse(this["MinGuaranteedActionListSize"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("MinGuaranteedActionListSize", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Returns only instances that match the keys, wrapped in a typed collection.
        /// </summary>
        public static new Collection<AMT_AgentPresenceCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_AgentPresenceCapabilities>(CimBase.Enumerate<AMT_AgentPresenceCapabilities>(client, cimKeys));
        }

        public static new Collection<AMT_AgentPresenceCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_AgentPresenceCapabilities>(CimBase.Enumerate<AMT_AgentPresenceCapabilities>(client));
        }

        /// <summary>
        /// Deletes by type; no per-instance keys are given.
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_AgentPresenceCapabilities>(client);
        }

        /// <summary>
        /// Adds no keys of its own; the inherited capability keys identify the instance.
        /// </summary>
        new public class CimKeys : Intel.Manageability.Cim.Typed.CIM_Capabilities.CimKeys
        {
            /// <summary>
            /// Construct a CimKeys object containing key/value pairs which uniquely identifies CIM element instance
            /// </summary>
            public CimKeys() { }
        }
    }
}
