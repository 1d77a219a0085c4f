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
    /// Class: AMT_WebUIService <br />
    /// CIM Description: WebUI service
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WebUIService")]
    [XmlRootAttribute("AMT_WebUIService", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WebUIService", IsNullable=false)]
    public class AMT_WebUIService : CIM_Service
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_WebUIService()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_WebUIService(string xml)
            : base((IWSManClient)null)
        {
            // An instance built from XML has no client until one is given.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_WebUIService(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Gets or sets the EnabledState field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual ushort EnabledState
        {
            // This property is declared virtual here rather than as an override, so it hides the
            // base EnabledState, and which one runs depends on the static type of the reference.
            get
            {
                // There is no Exist check in this class, so reading this when the field is absent
                // fails at the parse.
                return ushort.Parse(this["EnabledState"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Writing the value changes only the local field; nothing here sends it to the
                // remote side.
                SetOrAddField("EnabledState", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_WebUIService with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_WebUIService</returns>
        public static Collection<AMT_WebUIService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_WebUIService>(Enumerate<AMT_WebUIService>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_WebUIService.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_WebUIService</returns>
        public static Collection<AMT_WebUIService> Enumerate(IWSManClient client)
        {
            // This returns every instance of the class that the client can see, and an empty
            // collection when there are none.
            return new Collection<AMT_WebUIService>(Enumerate<AMT_WebUIService>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_WebUIService>(client);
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
