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
    /// Class: AMT_TimeSynchronizationService <br />
    /// CIM Description: The TimeSynchronizationService is used to initiate the various time synchronization services available to the application. These time synch services are synchronous functions, and involve the system initiating a message exchange to collect certain information.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService")]
    [XmlRootAttribute("AMT_TimeSynchronizationService", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService", IsNullable=false)]
    public class AMT_TimeSynchronizationService : CIM_Service
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TimeSynchronizationService()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TimeSynchronizationService(string xml)
            : base((IWSManClient)null)
        {
            // The client is null, so an instance built from XML can be read but has no connection
            // for remote calls until a client is given to it.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TimeSynchronizationService(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// GetLowAccuracyTimeSynch class method.
        /// </summary>
        /// <param name="outTa0">Value of Ta0.</param>
        /// <returns>Return value of the method.</returns>
        public virtual uint GetLowAccuracyTimeSynch(out uint outTa0)
        {
            // The input carries only the namespace, because this method takes no arguments and the
            // remote side fills in Ta0 by itself.
            GetLowAccuracyTimeSynch_INPUT _in = new GetLowAccuracyTimeSynch_INPUT(XmlNamespace);
            GetLowAccuracyTimeSynch_OUTPUT _out = new GetLowAccuracyTimeSynch_OUTPUT();
            uint retVal = Invoke<GetLowAccuracyTimeSynch_INPUT, GetLowAccuracyTimeSynch_OUTPUT>("GetLowAccuracyTimeSynch", _in, out _out);
            // Ta0 is reset to zero before the result is checked, so a caller that ignores a
            // non-zero return code reads 0 and never an earlier value.
            outTa0 = 0;
            // A non-zero return code means the remote call failed, and in that case the output
            // fields are not read at all.
            if (retVal == 0)
                {
                    // The presence check comes first because the Ta0 getter parses the first value
                    // of that field, which would fail if the reply had left it out.
                    if(_out.ContainsField("Ta0"))
                    {
                        // Ta0 is parsed with the invariant culture as an unsigned 32-bit value, so
                        // a reply outside 0 to 4294967295 throws here rather than being cut short.
                        outTa0 = _out.Ta0;
                    }
                }
            // The raw return code is passed through as it is; zero is the only value this method
            // treats as success.
            return retVal;
        }

        /// <summary>
        /// SetHighAccuracyTimeSynch class method.
        /// </summary>
        /// <param name="inTa0">Value of Ta0.</param>
        /// <param name="inTm1">Value of Tm1.</param>
        /// <param name="inTm2">Value of Tm2.</param>
        /// <returns>Return value of the method.</returns>
        public virtual uint SetHighAccuracyTimeSynch(uint? inTa0, uint? inTm1, uint? inTm2)
        {
            // The input is built in this class's XML namespace so the parameters match the
            // method's schema on the remote side.
            SetHighAccuracyTimeSynch_INPUT _in = new SetHighAccuracyTimeSynch_INPUT(XmlNamespace);
            // A null argument leaves its field out of the request entirely instead of sending
            // zero, so the remote side can tell an omitted value from 0.
            if (inTa0 != null)
            {
                _in.Ta0 = inTa0.Value;
            }
            if (inTm1 != null)
            {
                _in.Tm1 = inTm1.Value;
            }
            if (inTm2 != null)
            {
                _in.Tm2 = inTm2.Value;
            }
            SetHighAccuracyTimeSynch_OUTPUT _out = new SetHighAccuracyTimeSynch_OUTPUT();
            // Only the return code matters here; the output type declares no fields to read back.
            uint retVal = Invoke<SetHighAccuracyTimeSynch_INPUT, SetHighAccuracyTimeSynch_OUTPUT>("SetHighAccuracyTimeSynch", _in, out _out);
            return retVal;
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TimeSynchronizationService with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TimeSynchronizationService</returns>
        public static Collection<AMT_TimeSynchronizationService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // The results are copied into a Collection so callers get one typed list, whether the
            // enumeration found zero or many instances.
            return new Collection<AMT_TimeSynchronizationService>(Enumerate<AMT_TimeSynchronizationService>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TimeSynchronizationService.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TimeSynchronizationService</returns>
        public static Collection<AMT_TimeSynchronizationService> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TimeSynchronizationService>(Enumerate<AMT_TimeSynchronizationService>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            // This static Delete acts through the client it is given, not through any instance
            // field.
            Delete<AMT_TimeSynchronizationService>(client);
        }

        /// <summary>
        /// Child class for method GetLowAccuracyTimeSynch
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService", IsNullable=false)]
        private class GetLowAccuracyTimeSynch_INPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name = "ns">namespace</param>
            public GetLowAccuracyTimeSynch_INPUT(string ns)
                : base(ns)
            {
            }
        }

        /// <summary>
        /// Child class for method GetLowAccuracyTimeSynch
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService", IsNullable=false)]
        private class GetLowAccuracyTimeSynch_OUTPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public GetLowAccuracyTimeSynch_OUTPUT()
                : base("")
            {
            }

            /// <summary>
            /// Gets the Ta0 field.
            /// </summary>
            [CimField(false, false)]
            public virtual uint Ta0
            {
                get
                {
                    // The invariant culture keeps the parse independent of the machine's regional
                    // settings, so the wire form is plain digits.
                    return uint.Parse(this["Ta0"][0], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Child class for method SetHighAccuracyTimeSynch
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService", IsNullable=false)]
        private class SetHighAccuracyTimeSynch_INPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name = "ns">namespace</param>
            public SetHighAccuracyTimeSynch_INPUT(string ns)
                : base(ns)
            {
            }

            /// <summary>
            /// Sets the Ta0 field.
            /// </summary>
            [CimField(false, true)]
            public virtual uint Ta0
            {
                set
                {
                    // Values are written with the invariant culture so the text on the wire never
                    // depends on local number formatting.
                    SetOrAddField("Ta0", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Sets the Tm1 field.
            /// </summary>
            [CimField(false, true)]
            public virtual uint Tm1
            {
                set
                {
                    SetOrAddField("Tm1", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Sets the Tm2 field.
            /// </summary>
            [CimField(false, true)]
            public virtual uint Tm2
            {
                set
                {
                    SetOrAddField("Tm2", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Child class for method SetHighAccuracyTimeSynch
        /// </summary>
        [Serializable()]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TimeSynchronizationService", IsNullable=false)]
        private class SetHighAccuracyTimeSynch_OUTPUT : CimParams
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public SetHighAccuracyTimeSynch_OUTPUT()
                : base("")
            {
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
