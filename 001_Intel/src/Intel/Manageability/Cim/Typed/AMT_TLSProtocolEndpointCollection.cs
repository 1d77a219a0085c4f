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
    /// Class: AMT_TLSProtocolEndpointCollection <br />
    /// CIM Description: A collection of ProtocolEndpoints for TLS
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSProtocolEndpointCollection")]
    [XmlRootAttribute("AMT_TLSProtocolEndpointCollection", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSProtocolEndpointCollection", IsNullable=false)]
    public class AMT_TLSProtocolEndpointCollection : CIM_Collection
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TLSProtocolEndpointCollection()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TLSProtocolEndpointCollection(string xml)
            : base((IWSManClient)null)
        {
            // With a null client, this instance holds deserialized data only.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TLSProtocolEndpointCollection(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Gets or sets the ElementName field with a strong-typed property.
        /// </summary>
        [CimField(true, true)]
        public override string ElementName
        {
            get
            {
                // Only the first value is returned; reading a missing ElementName depends on what
                // GetField does with an absent field.
                return GetField("ElementName")[0];
            }
            set
            {
                // ElementName is marked as both key and required, so it identifies this instance
                // when it is written.
                SetOrAddField("ElementName", value);
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TLSProtocolEndpointCollection with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TLSProtocolEndpointCollection</returns>
        public static Collection<AMT_TLSProtocolEndpointCollection> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_TLSProtocolEndpointCollection>(Enumerate<AMT_TLSProtocolEndpointCollection>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TLSProtocolEndpointCollection.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TLSProtocolEndpointCollection</returns>
        public static Collection<AMT_TLSProtocolEndpointCollection> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TLSProtocolEndpointCollection>(Enumerate<AMT_TLSProtocolEndpointCollection>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_TLSProtocolEndpointCollection>(client);
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_Collection.CimKeys
        {
            /// <summary>
            /// Gets or sets the ElementName field with a strong-typed property.
            /// </summary>
            public virtual string ElementName
            {
                get
                {
                    // Filtering by this key matches enumerated collections on their ElementName.
                    return GetKey("ElementName");
                }
                set
                {
                    SetOrAddKey("ElementName", value);
                }
            }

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
