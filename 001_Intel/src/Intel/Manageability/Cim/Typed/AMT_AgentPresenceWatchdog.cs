/*
 * Typed wrapper for the AMT_AgentPresenceWatchdog CIM class, a watchdog keyed by DeviceID whose
 * state, interval and description properties are kept as text in the inherited field store. Five
 * instance methods (RegisterAgent, AssertPresence, AssertShutdown, AddAction and DeleteAllActions)
 * each call a CIM method by name through Invoke. Each builds a private *_INPUT parameter object
 * with this instance's XmlNamespace, fills only the arguments that have values, and returns
 * Invoke's uint status. Only RegisterAgent reads values back from its *_OUTPUT object, and only
 * when the status is 0. The static Enumerate and Delete members and the nested CimKeys delegate to
 * CimBase as the other typed classes do.
 */
namespace Intel.Manageability.Cim.Typed
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Xml.Serialization;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// The same schema namespace appears in the XmlRoot of every private parameter class below.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog")]
    [XmlRootAttribute("AMT_AgentPresenceWatchdog", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
    [System.SerializableAttribute]
    public class AMT_AgentPresenceWatchdog : CIM_Watchdog
    {
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public AMT_AgentPresenceWatchdog() { }

        /// <summary>
        /// Constructor using XML fragment
        /// </summary>
        /// <param name="xml">XML representation of CIM object</param>
        public AMT_AgentPresenceWatchdog(string xml) : base(null as IWSManClient) { this.Deserialize(xml); }

        /// <summary>
        /// Constructor to be used when enumerating objects
        /// </summary>
        public AMT_AgentPresenceWatchdog(IWSManClient client) : base(client) { }

        /// <summary>
        /// Remove CurrentState property
        /// </summary>
        public virtual void RemoveCurrentState() { this.RemoveField("CurrentState"); }
        /// <summary>
        /// Checks for existence of CurrentState property
        /// </summary>
        public virtual bool CurrentStateExist { get { return this.ContainsField("CurrentState"); } }
        [CimField(false, false)]
        public virtual ushort CurrentState
        {
            // ushort.Parse rejects text above 65535 or below 0 with OverflowException.
            get { return ushort.Parse(this["CurrentState"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("CurrentState", value.ToString(CultureInfo.InvariantCulture)); }
        }

        [CimField(true, true)]
        public override string DeviceID
        {
            // Returned exactly as stored, with no parsing. DeviceID is also the key that CimKeys
            // adds.
            get { return this.GetField("DeviceID")[0]; }
            set { this.SetOrAddField("DeviceID", value); }
        }

        /// <summary>
        /// Remove MonitoredEntityDescription property
        /// </summary>
        public override void RemoveMonitoredEntityDescription() { this.RemoveField("MonitoredEntityDescription"); }
        /// <summary>
        /// Checks for existence of MonitoredEntityDescription property
        /// </summary>
        public override bool MonitoredEntityDescriptionExist { get { return this.ContainsField("MonitoredEntityDescription"); } }
        [CimField(false, false)]
        public override string MonitoredEntityDescription
        {
            // Plain string value: the first stored entry is returned unchanged.
            get { return this.GetField("MonitoredEntityDescription")[0]; }
            set { this.SetOrAddField("MonitoredEntityDescription", value); }
        }

        /// <summary>
        /// Unlike CurrentState, no Remove/Exist pair is declared for StartupInterval in this class.
        /// The getter parses the first value as a ushort.
        /// </summary>
        [CimField(false, true)]
        public virtual ushort StartupInterval
        {
            get { return ushort.Parse(this["StartupInterval"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("StartupInterval", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// This property is a uint, whereas the TimeoutInterval that RegisterAgent returns is
        /// parsed as a ushort.
        /// </summary>
        [CimField(false, true)]
        public override uint TimeoutInterval
        {
            get { return uint.Parse(this["TimeoutInterval"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("TimeoutInterval", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Returns Invoke's status. The two out values carry data only when that status is 0.
        /// </summary>
        public virtual uint RegisterAgent(out uint outSessionSequenceNumber, out ushort outTimeoutInterval)
        {
            // RegisterAgent takes no arguments, so the input carries only the namespace.
            RegisterAgent_INPUT inObj = new RegisterAgent_INPUT(this.XmlNamespace);
            RegisterAgent_OUTPUT outObj = new RegisterAgent_OUTPUT();
            uint status = this.Invoke<RegisterAgent_INPUT, RegisterAgent_OUTPUT>("RegisterAgent", inObj, out outObj);
            // Out parameters must be assigned on every path, so both start at 0 and stay 0 when
            // the call fails.
            outSessionSequenceNumber = default(uint);
            outTimeoutInterval = default(ushort);
            if (status == 0)
            {
                // Each output is copied only if the reply contains it. Example: status 0 with
                // SessionSequenceNumber 7 and no TimeoutInterval gives outSessionSequenceNumber 7
                // and outTimeoutInterval 0.
                if (outObj.ContainsField("SessionSequenceNumber")) outSessionSequenceNumber = outObj.SessionSequenceNumber;
                if (outObj.ContainsField("TimeoutInterval")) outTimeoutInterval = outObj.TimeoutInterval;
            }
            return status;
        }

        /// <summary>
        /// A null sequence number leaves SequenceNumber unset, so the call goes without that
        /// parameter. A value such as 7 is written as "7".
        /// </summary>
        public virtual uint AssertPresence(uint? inSequenceNumber)
        {
            AssertPresence_INPUT inObj = new AssertPresence_INPUT(this.XmlNamespace);
            if (inSequenceNumber != null) inObj.SequenceNumber = inSequenceNumber.Value;
            AssertPresence_OUTPUT outObj = new AssertPresence_OUTPUT();
            // The output object is not read; the status is the only result.
            uint status = this.Invoke<AssertPresence_INPUT, AssertPresence_OUTPUT>("AssertPresence", inObj, out outObj);
            return status;
        }

        /// <summary>
        /// Same shape as AssertPresence, with its own parameter classes and the method name
        /// "AssertShutdown".
        /// </summary>
        public virtual uint AssertShutdown(uint? inSequenceNumber)
        {
            AssertShutdown_INPUT inObj = new AssertShutdown_INPUT(this.XmlNamespace);
            if (inSequenceNumber != null) inObj.SequenceNumber = inSequenceNumber.Value;
            AssertShutdown_OUTPUT outObj = new AssertShutdown_OUTPUT();
            uint status = this.Invoke<AssertShutdown_INPUT, AssertShutdown_OUTPUT>("AssertShutdown", inObj, out outObj);
            return status;
        }

        /// <summary>
        /// Each nullable argument is copied into the input only when it has a value, so a caller
        /// passes null to leave that parameter out.
        /// </summary>
        public virtual uint AddAction(ushort? inOldState, ushort? inNewState, bool? inEventOnTransition, ushort? inActionSd, bool? inActionEac)
        {
            AddAction_INPUT inObj = new AddAction_INPUT(this.XmlNamespace);
            if (inOldState != null) inObj.OldState = inOldState.Value;
            if (inNewState != null) inObj.NewState = inNewState.Value;
            // Bools are written as lowercase "true" or "false" by the AddAction_INPUT setters.
            if (inEventOnTransition != null) inObj.EventOnTransition = inEventOnTransition.Value;
            if (inActionSd != null) inObj.ActionSd = inActionSd.Value;
            if (inActionEac != null) inObj.ActionEac = inActionEac.Value;
            AddAction_OUTPUT outObj = new AddAction_OUTPUT();
            // The status is returned as is; nonzero codes are not interpreted here.
            uint status = this.Invoke<AddAction_INPUT, AddAction_OUTPUT>("AddAction", inObj, out outObj);
            return status;
        }

        /// <summary>
        /// No arguments: the input holds only this instance's namespace, and only the status comes
        /// back.
        /// </summary>
        public virtual uint DeleteAllActions()
        {
            DeleteAllActions_INPUT inObj = new DeleteAllActions_INPUT(this.XmlNamespace);
            DeleteAllActions_OUTPUT outObj = new DeleteAllActions_OUTPUT();
            uint status = this.Invoke<DeleteAllActions_INPUT, DeleteAllActions_OUTPUT>("DeleteAllActions", inObj, out outObj);
            return status;
        }

        /// <summary>
        /// Private parameter classes. Each *_INPUT is built with the instance's namespace and
        /// exposes write-only setters. Each *_OUTPUT starts with an empty namespace and is assigned
        /// through Invoke's out argument.
        /// </summary>
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class RegisterAgent_INPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public RegisterAgent_INPUT(string ns) : base(ns) { }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class RegisterAgent_OUTPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            /// <summary>
            /// Output values are parsed with the invariant culture from the first stored entry of
            /// each field.
            /// </summary>
            public RegisterAgent_OUTPUT() : base("") { }
            [CimField(false, false)]
            public virtual uint SessionSequenceNumber { get { return uint.Parse(this["SessionSequenceNumber"][0], CultureInfo.InvariantCulture); } }
            /// <summary>
            /// Parsed as a ushort, so a reply above 65535 throws OverflowException when
            /// RegisterAgent reads it.
            /// </summary>
            [CimField(false, false)]
            public virtual ushort TimeoutInterval { get { return ushort.Parse(this["TimeoutInterval"][0], CultureInfo.InvariantCulture); } }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AssertPresence_INPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AssertPresence_INPUT(string ns) : base(ns) { }
            /// <summary>
            /// Setter only: the value is stored as invariant-culture text for the call and never
            /// read back here.
            /// </summary>
            [CimField(false, true)]
            public virtual uint SequenceNumber { set { this.SetOrAddField("SequenceNumber", value.ToString(CultureInfo.InvariantCulture)); } }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AssertPresence_OUTPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AssertPresence_OUTPUT() : base("") { }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AssertShutdown_INPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AssertShutdown_INPUT(string ns) : base(ns) { }
            /// <summary>
            /// Same write-only sequence number as in AssertPresence_INPUT.
            /// </summary>
            [CimField(false, true)]
            public virtual uint SequenceNumber { set { this.SetOrAddField("SequenceNumber", value.ToString(CultureInfo.InvariantCulture)); } }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AssertShutdown_OUTPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AssertShutdown_OUTPUT() : base("") { }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AddAction_INPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AddAction_INPUT(string ns) : base(ns) { }
            /// <summary>
            /// OldState and NewState are ushort values stored as invariant-culture digits.
            /// </summary>
            [CimField(false, true)]
            public virtual ushort OldState { set { this.SetOrAddField("OldState", value.ToString(CultureInfo.InvariantCulture)); } }
            [CimField(false, true)]
            public virtual ushort NewState { set { this.SetOrAddField("NewState", value.ToString(CultureInfo.InvariantCulture)); } }
            /// <summary>
            /// true becomes "True" from ToString and "true" after ToLower.
            /// </summary>
            [CimField(false, true)]
            public virtual bool EventOnTransition { set { this.SetOrAddField("EventOnTransition", value.ToString().ToLower(CultureInfo.InvariantCulture)); } }
            [CimField(false, false)]
            public virtual ushort ActionSd { set { this.SetOrAddField("ActionSd", value.ToString(CultureInfo.InvariantCulture)); } }
            [CimField(false, false)]
            public virtual bool ActionEac { set { this.SetOrAddField("ActionEac", value.ToString().ToLower(CultureInfo.InvariantCulture)); } }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class AddAction_OUTPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public AddAction_OUTPUT() : base("") { }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class DeleteAllActions_INPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public DeleteAllActions_INPUT(string ns) : base(ns) { }
        }

        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdog", IsNullable = false)]
        [System.SerializableAttribute]
        private class DeleteAllActions_OUTPUT : Intel.Manageability.Cim.Untyped.CimParams
        {
            public DeleteAllActions_OUTPUT() : base("") { }
        }

        /// <summary>
        /// Typed Enumerate that narrows the instances by the given keys through CimBase.Enumerate.
        /// </summary>
        public static new Collection<AMT_AgentPresenceWatchdog> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_AgentPresenceWatchdog>(CimBase.Enumerate<AMT_AgentPresenceWatchdog>(client, cimKeys));
        }

        public static new Collection<AMT_AgentPresenceWatchdog> Enumerate(IWSManClient client)
        {
            // Without keys, the request for this class goes to CimBase.Enumerate with only the
            // client.
            return new Collection<AMT_AgentPresenceWatchdog>(CimBase.Enumerate<AMT_AgentPresenceWatchdog>(client));
        }

        public static new void Delete(IWSManClient client)
        {
            // No keys are passed; the generic CimBase.Delete handles this type.
            CimBase.Delete<AMT_AgentPresenceWatchdog>(client);
        }

        /// <summary>
        /// Adds DeviceID as a plain string key on top of the CIM_Watchdog keys. Set it to pick one
        /// watchdog when calling Enumerate.
        /// </summary>
        new public class CimKeys : Intel.Manageability.Cim.Typed.CIM_Watchdog.CimKeys
        {
            /// <summary>
            /// Get/set DeviceID key value
            /// </summary>
            public virtual string DeviceID { get { return this.GetKey("DeviceID"); } set { this.SetOrAddKey("DeviceID", value); } }
            /// <summary>
            /// Construct a CimKeys object containing key/value pairs which uniquely identifies CIM element instance
            /// </summary>
            public CimKeys() { }
        }
    }
}
