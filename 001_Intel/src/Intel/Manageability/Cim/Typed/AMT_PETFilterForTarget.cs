using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Class encapsulating AMT_PETFilterForTarget
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETFilterForTarget")]
    [XmlRoot("AMT_PETFilterForTarget", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETFilterForTarget", IsNullable = false)]
    public class AMT_PETFilterForTarget : CIM_Dependency
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AMT_PETFilterForTarget()
            : base()
        {
        }

        /// <summary>
        /// Constructor from XML
        /// </summary>
        /// <param name="xml">
        /// XML used for deserializing 
        /// </param>
        public AMT_PETFilterForTarget(String xml)
            : base(null as IWSManClient)
        {
            // The base constructor runs first with a null client, so this instance has no client.
            // The references come only from the XML text.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor using WS-Management client
        /// </summary>
        /// <param name="client">
        /// WS-Management client
        /// </param>
        public AMT_PETFilterForTarget(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Indicates the policies that use the filter
        /// </summary>
        [CimField(true, false)]
        public override CimReference Antecedent
        {
            get { 
				// This takes the first stored value. A new CimReference is built on every read, so
				// changes to the returned object are kept only if it is assigned back.
				string s = GetField("Antecedent")[0];
                return new CimReference("Antecedent", XmlNamespace, s); }
            // The field is written with Serialize(false), while CimKeys writes keys with
            // Serialize(true). Keep these two flags as they are when editing either side.
            set {  SetOrAddField("Antecedent", value.Serialize(false)); }
        }

        /// <summary>
        /// Indicates the PET Filter
        /// </summary>
        [CimField(true, false)]
        public override CimReference Dependent
        {
            get { 
				// Dependent is read the same way as Antecedent, with a new object on each call.
				string s = GetField("Dependent")[0];
                return new CimReference("Dependent", XmlNamespace, s); }
            set {  SetOrAddField("Dependent", value.Serialize(false)); }
        }

        /// <summary>
        /// Enumerates instances of AMT_PETFilterForTarget
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETFilterForTarget> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_PETFilterForTarget>(CimBase.Enumerate<AMT_PETFilterForTarget>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates all instances of AMT_PETFilterForTarget
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETFilterForTarget> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_PETFilterForTarget>(CimBase.Enumerate<AMT_PETFilterForTarget>(client));
        }

        /// <summary>
        /// Deletes instances of AMT_PETFilterForTarget
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_PETFilterForTarget>(client);
        }
        

        /// <summary>
        /// WS-Management clients for interacting with AMT_PETFilterForTarget
        /// </summary>
        public class CimKeys : CIM_Dependency.CimKeys
        {
            /// <summary>
            /// Indicates the policies that use the filter
            /// </summary>
            public virtual CimReference Antecedent
            {
                // Keys are read back through CimReference.Deserialize, not the constructor the
                // field getter uses. This matches the Serialize(true) form written by the setter.
                get { return CimReference.Deserialize(GetKey("Antecedent")); }
                set {  SetOrAddKey("Antecedent", value.Serialize(true)); }
            }

            /// <summary>
            /// Indicates the PET Filter
            /// </summary>
            public virtual CimReference Dependent
            {
                // Dependent follows the same key form as Antecedent.
                get { return CimReference.Deserialize(GetKey("Dependent")); }
                set {  SetOrAddKey("Dependent", value.Serialize(true)); }
            }

            /// <summary>
            /// Default constructor
            /// </summary>
            public CimKeys() : base() {}
        }
    }
}
