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
    /// Class: AMT_TLSCredentialContext <br />
    /// CIM Description: AMT_TLSCredentialContext
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSCredentialContext")]
    [XmlRootAttribute("AMT_TLSCredentialContext", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSCredentialContext", IsNullable=false)]
    public class AMT_TLSCredentialContext : CIM_CredentialContext
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TLSCredentialContext()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TLSCredentialContext(string xml)
            : base((IWSManClient)null)
        {
            // With a null client, this instance only holds deserialized data until a client is
            // supplied.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TLSCredentialContext(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Gets or sets the ElementInContext field with a strong-typed property.
        /// </summary>
        [CimField(true, false)]
        public override CimReference ElementInContext
        {
            get
            {
                // Only the first value of the field is used; the XML of the reference is wrapped
                // again in this class's namespace.
                string valStr = GetField("ElementInContext")[0];
                // The reference is rebuilt each time this is read, so changing the returned object
                // does not change the stored field.
                return new CimReference("ElementInContext", XmlNamespace, valStr);
            }
            set
            {
                // Serialize(false) gives the field form of the reference, while the key setters
                // below use Serialize(true) for the selector form.
                SetOrAddField("ElementInContext", value.Serialize(false));
            }
        }

        /// <summary>
        /// Gets or sets the ElementProvidingContext field with a strong-typed property.
        /// </summary>
        [CimField(true, false)]
        public override CimReference ElementProvidingContext
        {
            get
            {
                string valStr = GetField("ElementProvidingContext")[0];
                return new CimReference("ElementProvidingContext", XmlNamespace, valStr);
            }
            set
            {
                SetOrAddField("ElementProvidingContext", value.Serialize(false));
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TLSCredentialContext with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TLSCredentialContext</returns>
        public static Collection<AMT_TLSCredentialContext> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_TLSCredentialContext>(Enumerate<AMT_TLSCredentialContext>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TLSCredentialContext.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TLSCredentialContext</returns>
        public static Collection<AMT_TLSCredentialContext> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TLSCredentialContext>(Enumerate<AMT_TLSCredentialContext>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_TLSCredentialContext>(client);
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_CredentialContext.CimKeys
        {
            /// <summary>
            /// Gets or sets the ElementInContext field with a strong-typed property.
            /// </summary>
            public virtual CimReference ElementInContext
            {
                get
                {
                    // The key is read as serialized text and turned back into a reference, so it
                    // must have been stored in the form Serialize(true) writes.
                    string valStr = GetKey("ElementInContext");
                    return CimReference.Deserialize(valStr);
                }
                set
                {
                    // The key form is written here, unlike the field setter above, so the two
                    // forms must not be swapped between keys and fields.
                    SetOrAddKey("ElementInContext", value.Serialize(true));
                }
            }

            /// <summary>
            /// Gets or sets the ElementProvidingContext field with a strong-typed property.
            /// </summary>
            public virtual CimReference ElementProvidingContext
            {
                get
                {
                    // This key has to come back in the same serialized form that its setter
                    // writes.
                    string valStr = GetKey("ElementProvidingContext");
                    return CimReference.Deserialize(valStr);
                }
                set
                {
                    // This key uses the selector form, just as ElementInContext does.
                    SetOrAddKey("ElementProvidingContext", value.Serialize(true));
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
