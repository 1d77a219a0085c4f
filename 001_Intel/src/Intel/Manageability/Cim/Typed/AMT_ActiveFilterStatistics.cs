/*
 * Typed wrapper for the AMT_ActiveFilterStatistics CIM class, an association whose two reference
 * properties, Antecedent and Dependent, are its keys, along with optional timestamps, a match flag
 * and a read counter. Each property keeps its value as text in the inherited CimBase field store.
 * Getters take the first stored value and parse it, and setters format the value and call
 * SetOrAddField. An instance built from XML, from enumeration or by hand is therefore read and
 * written the same way. The static Enumerate and Delete members pass the work to the generic
 * CimBase methods for this type, and the nested CimKeys selects instances by the two references.
 */
namespace Intel.Manageability.Cim.Typed
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Xml.Serialization;
    using Intel.Manageability.WSManagement;

    /// <summary>
    /// These attributes give XmlSerializer the element name and the schema namespace for this
    /// class.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ActiveFilterStatistics")]
    [XmlRootAttribute("AMT_ActiveFilterStatistics", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_ActiveFilterStatistics", IsNullable = false)]
    [System.SerializableAttribute]
    public class AMT_ActiveFilterStatistics : CimBase
    {
        /// <summary>
        /// Default Constructor 
        /// </summary>
        public AMT_ActiveFilterStatistics() { }

        /// <summary>
        /// Constructor using XML fragment
        /// </summary>
        /// <param name="xml">XML representation of CIM object</param>
        public AMT_ActiveFilterStatistics(string xml) : base(null) { this.Deserialize(xml); }

        /// <summary>
        /// Constructor to be used when enumerating objects
        /// </summary>
        public AMT_ActiveFilterStatistics(IWSManClient client) : base(client) { }

        /// <summary>
        /// Remove ActivationTime property
        /// </summary>
        public virtual void RemoveActivationTime() { this.RemoveField("ActivationTime"); }
        /// <summary>
        /// Checks for existence of ActivationTime property
        /// </summary>
        public virtual bool ActivationTimeExist { get { return this.ContainsField("ActivationTime"); } }
        [CimField(false, false)]
        public virtual CimDateTime ActivationTime
        {
            // Only the first stored value is parsed. The setter stores value.ToString(), so the
            // kept text is whatever CimDateTime's ToString yields.
            get { return Intel.Manageability.Cim.Typed.CimDateTime.Parse(this["ActivationTime"][0]); }
            set { this.SetOrAddField("ActivationTime", value.ToString()); }
        }

        [CimField(true, false)]
        public virtual CimReference Antecedent
        {
            // Unlike most getters here, this reads through GetField and wraps the raw reference
            // text in a new CimReference named "Antecedent" in this object's XmlNamespace, so each
            // read yields a new object.
            get { string val = this.GetField("Antecedent")[0]; return new CimReference("Antecedent", this.XmlNamespace, val); }
            // Stores the text from Serialize(false), whereas CimKeys.Antecedent stores the text
            // from Serialize(true).
            set { this.SetOrAddField("Antecedent", value.Serialize(false)); }
        }

        [CimField(true, false)]
        public virtual CimReference Dependent
        {
            // Same pattern as Antecedent: raw stored text wrapped with the name "Dependent" and
            // this object's namespace.
            get { string val = this.GetField("Dependent")[0]; return new CimReference("Dependent", this.XmlNamespace, val); }
            set { this.SetOrAddField("Dependent", value.Serialize(false)); }
        }

        /// <summary>
        /// Remove FilterMatched property
        /// </summary>
        public virtual void RemoveFilterMatched() { this.RemoveField("FilterMatched"); }
        /// <summary>
        /// Checks for existence of FilterMatched property
        /// </summary>
        public virtual bool FilterMatchedExist { get { return this.ContainsField("FilterMatched"); } }
        [CimField(false, false)]
        public virtual bool FilterMatched
        {
            // bool.Parse ignores case, so the lowercase text written by the setter reads back. Any
            // text other than true or false throws FormatException.
            get { return bool.Parse(this["FilterMatched"][0]); }
            // Example: true becomes "True" from ToString and then "true" after ToLower with the
            // invariant culture, so the stored text does not depend on the thread's culture.
            set { this.SetOrAddField("FilterMatched", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Remove LastResetTime property
        /// </summary>
        public virtual void RemoveLastResetTime() { this.RemoveField("LastResetTime"); }
        /// <summary>
        /// Checks for existence of LastResetTime property
        /// </summary>
        public virtual bool LastResetTimeExist { get { return this.ContainsField("LastResetTime"); } }
        [CimField(false, false)]
        public virtual CimDateTime LastResetTime
        {
            // Parsed like ActivationTime: the first stored value only.
            get { return Intel.Manageability.Cim.Typed.CimDateTime.Parse(this["LastResetTime"][0]); }
            set { this.SetOrAddField("LastResetTime", value.ToString()); }
        }

        /// <summary>
        /// Remove ReadCount property
        /// </summary>
        public virtual void RemoveReadCount() { this.RemoveField("ReadCount"); }
        /// <summary>
        /// Checks for existence of ReadCount property
        /// </summary>
        public virtual bool ReadCountExist { get { return this.ContainsField("ReadCount"); } }
        [CimField(false, false)]
        public virtual uint ReadCount
        {
            // Parsed with the invariant culture. Text outside 0 to 4294967295, such as "-1",
            // throws OverflowException, and non-numeric text throws FormatException.
            get { return uint.Parse(this["ReadCount"][0], CultureInfo.InvariantCulture); }
            set { this.SetOrAddField("ReadCount", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Hides the base Enumerate with a typed version. The keys are handed to CimBase.Enumerate
        /// to narrow the instances, and the result comes back as a Collection of this type.
        /// </summary>
        public static new Collection<AMT_ActiveFilterStatistics> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_ActiveFilterStatistics>(CimBase.Enumerate<AMT_ActiveFilterStatistics>(client, cimKeys));
        }

        /// <summary>
        /// Without keys, the request for this class goes to CimBase.Enumerate with only the client.
        /// </summary>
        public static new Collection<AMT_ActiveFilterStatistics> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_ActiveFilterStatistics>(CimBase.Enumerate<AMT_ActiveFilterStatistics>(client));
        }

        public static new void Delete(IWSManClient client)
        {
            // Delete takes no keys, so it carries no instance selector of its own. The generic
            // CimBase.Delete does the work for this type.
            CimBase.Delete<AMT_ActiveFilterStatistics>(client);
        }

        /// <summary>
        /// Declares the two references as the key values. Fill them in and pass this object to
        /// Enumerate to select matching instances.
        /// </summary>
        new public class CimKeys : CimBase.CimKeys
        {
            /// <summary>
            /// Get/set Antecedent key value
            /// </summary>
            public virtual CimReference Antecedent
            {
                // Rebuilds the reference with CimReference.Deserialize from the key text. The
                // field getter instead wraps the raw text with a name and namespace.
                get { return CimReference.Deserialize(this.GetKey("Antecedent")); }
                set { this.SetOrAddKey("Antecedent", value.Serialize(true)); }
            }

            /// <summary>
            /// Get/set Dependent key value
            /// </summary>
            public virtual CimReference Dependent
            {
                // Same conversion as the Antecedent key: Deserialize on read, Serialize(true) on
                // write.
                get { return CimReference.Deserialize(this.GetKey("Dependent")); }
                set { this.SetOrAddKey("Dependent", value.Serialize(true)); }
            }

            /// <summary>
            /// Construct a CimKeys object containing key/value pairs which uniquely identifies CIM element instance
            /// </summary>
            public CimKeys() { }
        }
    }
}
