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
    /// Class: AMT_TrapTargetForService <br />
    /// CIM Description: AMT_TrapTargetForService
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TrapTargetForService")]
    [XmlRootAttribute("AMT_TrapTargetForService", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_TrapTargetForService", IsNullable=false)]
    public class AMT_TrapTargetForService : CIM_ServiceSAPDependency
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AMT_TrapTargetForService()
            : base()
        {
        }

        /// <summary>
        /// Constructor that deserializes the class from xml.
        /// </summary>
        /// <param name="xml"> The serlized xml</param>
        public AMT_TrapTargetForService(string xml)
            : base((IWSManClient)null)
        {
            // With a null client, this instance holds deserialized data only.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor that assigns client.
        /// </summary>
        /// <param name="client">The wsman client</param>
        public AMT_TrapTargetForService(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Gets or sets the Antecedent field with a strong-typed property.
        /// </summary>
        [CimField(true, false)]
        public override CimReference Antecedent
        {
            get
            {
                string valStr = GetField("Antecedent")[0];
                // The reference is built afresh in this class's namespace each time it is read.
                return new CimReference("Antecedent", XmlNamespace, valStr);
            }
            set
            {
                // The field form, Serialize(false), is used here; the key setters below use the
                // selector form.
                SetOrAddField("Antecedent", value.Serialize(false));
            }
        }

        /// <summary>
        /// Gets or sets the Dependent field with a strong-typed property.
        /// </summary>
        [CimField(true, false)]
        public override CimReference Dependent
        {
            get
            {
                string valStr = GetField("Dependent")[0];
                return new CimReference("Dependent", XmlNamespace, valStr);
            }
            set
            {
                SetOrAddField("Dependent", value.Serialize(false));
            }
        }

        /// <summary>
        /// Enumerate the instances of the class AMT_TrapTargetForService with the given key properties.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <param name="cimKeys">The keys for filtering.</param>
        /// <returns>The collection of AMT_TrapTargetForService</returns>
        public static Collection<AMT_TrapTargetForService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_TrapTargetForService>(Enumerate<AMT_TrapTargetForService>(client, cimKeys));
        }

        /// <summary>
        /// Enumerate all the instances of the class AMT_TrapTargetForService.
        /// </summary>
        /// <param name="client">The Client object.</param>
        /// <returns>The collection of AMT_TrapTargetForService</returns>
        public static Collection<AMT_TrapTargetForService> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_TrapTargetForService>(Enumerate<AMT_TrapTargetForService>(client));
        }

        /// <summary>
        /// Deletes the instance from the target client.
        /// </summary>
        /// <param name="client">The client to use for the delete operation.</param>
        public static void Delete(IWSManClient client)
        {
            Delete<AMT_TrapTargetForService>(client);
        }

        /// <summary>
        /// Class representing CimKeys
        /// </summary>
        public class CimKeys : CIM_ServiceSAPDependency.CimKeys
        {
            /// <summary>
            /// Gets or sets the Antecedent field with a strong-typed property.
            /// </summary>
            public virtual CimReference Antecedent
            {
                get
                {
                    string valStr = GetKey("Antecedent");
                    // The key must hold text written by Serialize(true) for it to come back as a
                    // reference.
                    return CimReference.Deserialize(valStr);
                }
                set
                {
                    // Writing the Antecedent and Dependent keys together picks out one link
                    // between a service and an access point.
                    SetOrAddKey("Antecedent", value.Serialize(true));
                }
            }

            /// <summary>
            /// Gets or sets the Dependent field with a strong-typed property.
            /// </summary>
            public virtual CimReference Dependent
            {
                get
                {
                    string valStr = GetKey("Dependent");
                    return CimReference.Deserialize(valStr);
                }
                set
                {
                    SetOrAddKey("Dependent", value.Serialize(true));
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
