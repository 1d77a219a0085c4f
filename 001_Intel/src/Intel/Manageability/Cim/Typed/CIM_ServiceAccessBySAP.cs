/*
 * Specializes CIM_Dependency as its own CIM class with its own schema namespace, reusing the
 * Antecedent and Dependent ends of the base association. Both ends are overridden to read and
 * write serialized CimReference XML in the field store, and each read builds a new reference. The
 * nested CimKeys hides the base key properties with new and stores key values in Serialize(true)
 * form. The statics route enumeration and deletion to the generic base helpers with this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Reflection;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAccessBySAP")]
    [XmlRootAttribute("CIM_ServiceAccessBySAP", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAccessBySAP", IsNullable = false)]
    public class CIM_ServiceAccessBySAP : CIM_Dependency
    {
        public CIM_ServiceAccessBySAP()
        {
        }
        /// <summary>
        /// The cast selects the IWSManClient base constructor; Deserialize then fills the instance
        /// from the XML.
        /// </summary>
        public CIM_ServiceAccessBySAP(string xml)
            : base(null as IWSManClient)
        {
            this.Deserialize(xml);
        }
        public CIM_ServiceAccessBySAP(IWSManClient client)
            : base(client)
        {
        }
        [CimField(true, false)]
        public override CimReference Antecedent
        {
            get
            {
                string xmlDoc = base.GetField("Antecedent")[0];
                // A new CimReference is built on each read from the first stored value, so edits
                // to it must be assigned back to take effect.
                return new CimReference("Antecedent", XmlNamespace, xmlDoc);
            }
            set
            {
                // A null value throws NullReferenceException at Serialize before the field
                // changes.
                base.SetOrAddField("Antecedent", value.Serialize());
            }
        }
        [CimField(true, false)]
        public override CimReference Dependent
        {
            get
            {
                string xmlDoc = base.GetField("Dependent")[0];
                return new CimReference("Dependent", XmlNamespace, xmlDoc);
            }
            set
            {
                base.SetOrAddField("Dependent", value.Serialize());
            }
        }

        public static Collection<CIM_ServiceAccessBySAP> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Wraps the generic base result in a Collection of this type.
            return new Collection<CIM_ServiceAccessBySAP>(Enumerate<CIM_ServiceAccessBySAP>(client, cimKeys));
        }

        public static Collection<CIM_ServiceAccessBySAP> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ServiceAccessBySAP>(Enumerate<CIM_ServiceAccessBySAP>(client));
        }

        public static void Delete(IWSManClient client)
        {
            Delete<CIM_ServiceAccessBySAP>(client);
        }

        public new class CimKeys : CIM_Dependency.CimKeys
        {
            /// <summary>
            /// Declared new rather than override, so code holding a CIM_Dependency.CimKeys
            /// reference calls the base property, not this one.
            /// </summary>
            public new virtual CimReference Antecedent
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("Antecedent"));
                }
                set
                {
                    // Stores the Serialize(true) form; a null value throws NullReferenceException
                    // before any key is written.
                    SetOrAddKey("Antecedent", value.Serialize(true));
                }
            }

            public new virtual CimReference Dependent
            {
                get
                {
                    // Decodes the stored key text with the static CimReference.Deserialize.
                    return CimReference.Deserialize(base.GetKey("Dependent"));
                }
                set
                {
                    SetOrAddKey("Dependent", value.Serialize(true));
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
