namespace Intel.Manageability.Cim.Typed
{
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Intel.Manageability.Cim;
    using Intel.Manageability.Cim.Untyped;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// Class: AMT_UserInitiatedConnectionService <br />
    /// CIM Description: AMT_UserInitiatedConnectionService
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_UserInitiatedConnectionService")]
    [XmlRootAttribute("AMT_UserInitiatedConnectionService", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_UserInitiatedConnectionService", IsNullable=false)]
    public class AMT_UserInitiatedConnectionService : CIM_Service
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_UserInitiatedConnectionService()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_UserInitiatedConnectionService(string xml)
            : base((IWSManClient)null)
        {
            // An instance built from XML has no client until one is given.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_UserInitiatedConnectionService(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// RemoveEnabledState class method.
        /// </summary>
        public override void RemoveEnabledState()
        {
            // This overrides the base version so the field is handled against this class's own
            // schema namespace.
            RemoveField("EnabledState");
        }

        /// <summary>
        /// Returns true if the EnabledState exist.
        /// </summary>
        public override bool EnabledStateExist
        {
            get
            {
                return ContainsField("EnabledState");
            }
        }

        /// <summary>
        /// Gets or sets the EnabledState field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public override ushort EnabledState
        {
            get
            {
                // Check EnabledStateExist first, because reading a missing field fails at this
                // parse.
                return ushort.Parse(this["EnabledState"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EnabledState", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// RequestStateChange class method.
        /// </summary>
        /// <param name="inRequestedState">Value of RequestedState.</param>
        /// <param name="inTimeoutPeriod">Value of TimeoutPeriod.</param>
        /// <param name="outJob">Value of Job.</param>
        /// <returns>Return value of the method.</returns>
        public override uint RequestStateChange(ushort? inRequestedState, CimDateTime inTimeoutPeriod, out CimReference outJob)
        {
            RequestStateChange_INPUT _in = new RequestStateChange_INPUT(XmlNamespace);
            // A null state or timeout leaves that parameter out of the request rather than sending
            // a default.
            if (inRequestedState != null)
            {
                _in.RequestedState = inRequestedState.Value;
            }
            if (inTimeoutPeriod != null)
            {
                _in.TimeoutPeriod = inTimeoutPeriod;
            }
            RequestStateChange_OUTPUT _out = new RequestStateChange_OUTPUT();
            uint retVal = Invoke<RequestStateChange_INPUT, RequestStateChange_OUTPUT>("RequestStateChange", _in, out _out);
            // Job starts as null, so it stays null on failure or when the reply has no Job field.
            outJob = null;
            if (retVal == 0)
                {
                    if(_out.ContainsField("Job"))
                    {
                        // A zero return code is still no promise of a job reference; Job is set
                        // only when the reply includes it.
                        outJob = _out.Job;
                    }
                }
            return retVal;
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_UserInitiatedConnectionService with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_UserInitiatedConnectionService</returns>
        public static Collection<AMT_UserInitiatedConnectionService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_UserInitiatedConnectionService>(Enumerate<AMT_UserInitiatedConnectionService>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_UserInitiatedConnectionService.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_UserInitiatedConnectionService</returns>
        public static Collection<AMT_UserInitiatedConnectionService> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_UserInitiatedConnectionService>(Enumerate<AMT_UserInitiatedConnectionService>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_UserInitiatedConnectionService>(client);
        }

        /// <summary>
        /// Child class for method RequestStateChange
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_UserInitiatedConnectionService", IsNullable=false)]
        private class RequestStateChange_INPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name = "ns">namespace</param>
            public RequestStateChange_INPUT(string ns)
                : base(ns)
            {
            }

            /// <summary>
            /// Sets the RequestedState field.
            /// </summary>
            [CimField(false, false)]
            public virtual ushort RequestedState
            {
                set
                {
                    SetOrAddField("RequestedState", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Sets the TimeoutPeriod field.
            /// </summary>
            [CimField(false, false)]
            public virtual CimDateTime TimeoutPeriod
            {
                set
                {
                    // The timeout is sent in the text form that CimDateTime.ToString gives.
                    SetOrAddField("TimeoutPeriod", value.ToString());
                }
            }
        }

        /// <summary>
        /// Child class for method RequestStateChange
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_UserInitiatedConnectionService", IsNullable=false)]
        private class RequestStateChange_OUTPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public RequestStateChange_OUTPUT()
                : base("")
            {
            }

            /// <summary>
            /// Gets the Job field.
            /// </summary>
            [CimField(false, false)]
            public virtual CimReference Job
            {
                get
                {
                    string valStr = GetField("Job")[0];
                    // The namespace here is written out in full rather than taken from the
                    // instance, because this output type is built without one.
                    return new CimReference("Job", "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_UserInitiatedConnectionService", valStr);
                }
            }
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_Service.CimKeys
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public CimKeys()
                : base()
            {
            }
        }
    }
}
