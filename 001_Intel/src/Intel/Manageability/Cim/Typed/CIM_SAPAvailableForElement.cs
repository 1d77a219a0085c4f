/*
 * Models a CIM association between two elements, AvailableSAP and ManagedElement, and exposes both
 * ends as reference fields over the untyped CimBase store. References are kept as serialized XML
 * strings: assignment stores the Serialize output, and reading reconstructs a CimReference with
 * the field name and XmlNamespace. Enumeration and deletion are delegated to the generic CimBase
 * helpers with this class as the type argument. The nested CimKeys lets callers supply reference
 * values as a key selector for the filtered Enumerate overload.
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
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SAPAvailableForElement")]
    [XmlRootAttribute("CIM_SAPAvailableForElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SAPAvailableForElement", IsNullable = false)]
    public class CIM_SAPAvailableForElement : CimBase
    {
        public CIM_SAPAvailableForElement()
        {
        }
        /// <summary>
        /// No client is passed, so the object is populated only from the supplied XML.
        /// </summary>
        public CIM_SAPAvailableForElement(string xml)
            : base(null)
        {
            this.Deserialize(xml);
        }
        public CIM_SAPAvailableForElement(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, false)]
        public virtual CimReference AvailableSAP
        {
            get
            {
                // Reads index 0 of the field's values, so any further values are ignored; each
                // read yields a new CimReference.
                string xmlDoc = base.GetField("AvailableSAP")[0];
                return new CimReference("AvailableSAP", XmlNamespace, xmlDoc);
            }
            set
            {
                // Assigning null throws NullReferenceException at value.Serialize(), so nothing is
                // stored.
                base.SetOrAddField("AvailableSAP", value.Serialize());
            }
        }

        [CimField(true, false)]
        public virtual CimReference ManagedElement
        {
            get
            {
                string xmlDoc = base.GetField("ManagedElement")[0];
                return new CimReference("ManagedElement", XmlNamespace, xmlDoc);
            }
            set
            {
                base.SetOrAddField("ManagedElement", value.Serialize());
            }
        }

        /// <summary>
        /// Wraps the list from the generic base Enumerate in a Collection. cimKeys is typed as the
        /// base CimKeys, so a key object of any class is accepted at compile time.
        /// </summary>
        public static Collection<CIM_SAPAvailableForElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_SAPAvailableForElement>(Enumerate<CIM_SAPAvailableForElement>(client, cimKeys));
        }

        public static Collection<CIM_SAPAvailableForElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_SAPAvailableForElement>(Enumerate<CIM_SAPAvailableForElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            Delete<CIM_SAPAvailableForElement>(client);
        }

        public class CimKeys : CimBase.CimKeys
        {
            public virtual CimReference AvailableSAP
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("AvailableSAP"));
                }
                set
                {
                    // Stores the Serialize(true) form, which the getter above decodes with
                    // CimReference.Deserialize.
                    SetOrAddKey("AvailableSAP", value.Serialize(true));
                }
            }

            public virtual CimReference ManagedElement
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("ManagedElement"));
                }
                set
                {
                    SetOrAddKey("ManagedElement", value.Serialize(true));
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
