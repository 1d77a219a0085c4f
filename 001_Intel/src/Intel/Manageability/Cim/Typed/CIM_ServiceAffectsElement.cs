/*
 * Describes a CIM association from an affecting element to an affected element, with two reference
 * ends and two optional multi-valued fields held in the untyped CimBase store. The reference ends
 * are kept as serialized XML and rebuilt into a new CimReference on each read. ElementEffects and
 * OtherElementEffectsDescriptions take every stored value and convert them through CimTypesUtils.
 * Each of those two fields has an Exist check and a Remove method. The nested CimKeys selects
 * instances by the two reference ends, and the statics hand this type to the generic base
 * enumeration and deletion.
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
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAffectsElement")]
    [XmlRootAttribute("CIM_ServiceAffectsElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAffectsElement", IsNullable = false)]
    public class CIM_ServiceAffectsElement : CimBase
    {
        public CIM_ServiceAffectsElement()
        {
        }
        /// <summary>
        /// CimBase is called with null directly, so the instance has no client and gets its state
        /// only from the XML.
        /// </summary>
        public CIM_ServiceAffectsElement(string xml)
            : base(null)
        {
            this.Deserialize(xml);
        }
        public CIM_ServiceAffectsElement(IWSManClient client)
            : base(client)
        {
        }
        [CimField(true, false)]
        public virtual CimReference AffectedElement
        {
            get
            {
                // Only the first value is read, and a new CimReference is built from it on every
                // access.
                string xmlDoc = base.GetField("AffectedElement")[0];
                return new CimReference("AffectedElement", XmlNamespace, xmlDoc);
            }
            set
            {
                // A null value throws NullReferenceException at Serialize, leaving the field
                // untouched.
                base.SetOrAddField("AffectedElement", value.Serialize());
            }
        }
        [CimField(true, false)]
        public virtual CimReference AffectingElement
        {
            get
            {
                string xmlDoc = base.GetField("AffectingElement")[0];
                return new CimReference("AffectingElement", XmlNamespace, xmlDoc);
            }
            set
            {
                base.SetOrAddField("AffectingElement", value.Serialize());
            }
        }

    /// <summary>
    /// Removes the whole multi-valued field by name; ElementEffectsExist checks the same name.
    /// </summary>
    public virtual void RemoveElementEffects()
    {
        this.RemoveField("ElementEffects");
    }

    public virtual bool ElementEffectsExist
    {
        get
        {
            return this.ContainsField("ElementEffects");
        }
    }
        [CimField(false, false)]
        public virtual ushort[] ElementEffects
        {
            get
            {
                string[] strings = base["ElementEffects"];
                // Reads all values of the field, not only the first, and hands them to
                // CimTypesUtils for conversion to ushort.
                return CimTypesUtils.StringArrayToArray<ushort>(strings);
            }
            set
            {
                // The array is converted to strings first, since SetOrAddField takes strings.
                string[] strings = CimTypesUtils.ArrayToStringArray<ushort>(value);
                base.SetOrAddField("ElementEffects", strings);
            }
        }

    public virtual void RemoveOtherElementEffectsDescriptions()
    {
        // Removes every description at once, not a single entry.
        this.RemoveField("OtherElementEffectsDescriptions");
    }

    public virtual bool OtherElementEffectsDescriptionsExist
    {
        get
        {
            return this.ContainsField("OtherElementEffectsDescriptions");
        }
    }
        [CimField(false, false)]
        public virtual string[] OtherElementEffectsDescriptions
        {
            get
            {
                string[] strings = base["OtherElementEffectsDescriptions"];
                // Reads all stored descriptions as an array through the same CimTypesUtils
                // conversion used for ElementEffects.
                return CimTypesUtils.StringArrayToArray<string>(strings);
            }
            set
            {
                string[] strings = CimTypesUtils.ArrayToStringArray<string>(value);
                base.SetOrAddField("OtherElementEffectsDescriptions", strings);
            }
        }


        public static Collection<CIM_ServiceAffectsElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Wraps the generic base result in a Collection; a CIM_ServiceAffectsElement.CimKeys
            // selects by the two reference ends.
            return new Collection<CIM_ServiceAffectsElement>(Enumerate<CIM_ServiceAffectsElement>(client, cimKeys));
        }

        public static Collection<CIM_ServiceAffectsElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ServiceAffectsElement>(Enumerate<CIM_ServiceAffectsElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            // Forwards only the client and the type to the generic base Delete.
            Delete<CIM_ServiceAffectsElement>(client);
        }

        /// <summary>
        /// Derives directly from CimBase.CimKeys, so only the two reference keys declared here are
        /// exposed.
        /// </summary>
        public class CimKeys : CimBase.CimKeys
        {
            public virtual CimReference AffectedElement
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("AffectedElement"));
                }
                set
                {
                    // Stores the Serialize(true) form, read back with CimReference.Deserialize; a
                    // null value throws NullReferenceException.
                    SetOrAddKey("AffectedElement", value.Serialize(true));
                }
            }

            public virtual CimReference AffectingElement
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("AffectingElement"));
                }
                set
                {
                    SetOrAddKey("AffectingElement", value.Serialize(true));
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
