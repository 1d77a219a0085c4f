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
    /// Class: AMT_TLSProtocolEndpoint <br />
    /// CIM Description: AMT_TLSProtocolEndpoint
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSProtocolEndpoint")]
    [XmlRootAttribute("AMT_TLSProtocolEndpoint", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TLSProtocolEndpoint", IsNullable=false)]
    public class AMT_TLSProtocolEndpoint : CIM_ProtocolEndpoint
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TLSProtocolEndpoint()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TLSProtocolEndpoint(string xml)
            : base((IWSManClient)null)
        {
            // The null client means an instance built from XML stays offline until a client is
            // given to it.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TLSProtocolEndpoint(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// RemoveRole class method.
        /// </summary>
        public virtual void RemoveRole()
        {
            // Removing the field leaves it out of the instance, which is not the same as setting
            // Role to zero.
            RemoveField("Role");
        }

        /// <summary>
        /// Returns true if the Role exist.
        /// </summary>
        public virtual bool RoleExist
        {
            get
            {
                // Check this before reading Role, because the getter parses the first value and
                // fails when the field is absent.
                return ContainsField("Role");
            }
        }

        /// <summary>
        /// Gets or sets the Role field with a strong-typed property.
        /// </summary>
        [CimField(false, false)]
        public virtual byte Role
        {
            get
            {
                // Byte.Parse throws on any value outside 0 to 255, so an out-of-range reply shows
                // up here as an exception.
                return byte.Parse(this["Role"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("Role", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TLSProtocolEndpoint with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TLSProtocolEndpoint</returns>
        public static Collection<AMT_TLSProtocolEndpoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_TLSProtocolEndpoint>(Enumerate<AMT_TLSProtocolEndpoint>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TLSProtocolEndpoint.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TLSProtocolEndpoint</returns>
        public static Collection<AMT_TLSProtocolEndpoint> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TLSProtocolEndpoint>(Enumerate<AMT_TLSProtocolEndpoint>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_TLSProtocolEndpoint>(client);
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_ProtocolEndpoint.CimKeys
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
