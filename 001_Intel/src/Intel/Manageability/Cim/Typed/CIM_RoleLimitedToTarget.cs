/*
 * Wraps a CIM association instance that links a defining role to a target element, holding both
 * ends as reference-valued fields in the untyped CimBase field store. Each reference is kept as
 * serialized XML text. Setters store the output of CimReference.Serialize, and getters rebuild a
 * fresh CimReference from that text, the field name and XmlNamespace. The static Enumerate and
 * Delete helpers pass this class as the type argument to the generic CimBase operations. The
 * nested CimKeys builds the key selector that the first Enumerate overload accepts.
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
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleLimitedToTarget")]
    [XmlRootAttribute("CIM_RoleLimitedToTarget", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleLimitedToTarget", IsNullable = false)]
    public class CIM_RoleLimitedToTarget : CimBase
    {
        public CIM_RoleLimitedToTarget()
        {
        }
        /// <summary>
        /// Builds an instance from XML with no client attached; the base constructor runs before
        /// Deserialize, so the parsed fields land on an already constructed object.
        /// </summary>
        public CIM_RoleLimitedToTarget(string xml)
            : base(null)
        {
            this.Deserialize(xml);
        }
        public CIM_RoleLimitedToTarget(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, false)]
        public virtual CimReference DefiningRole
        {
            get
            {
                // Only the first stored value is read. The returned CimReference is a new object,
                // so changing it leaves the stored field unchanged until it is assigned back.
                string xmlDoc = base.GetField("DefiningRole")[0];
                return new CimReference("DefiningRole", XmlNamespace, xmlDoc);
            }
            set
            {
                // A null value throws NullReferenceException from Serialize before the field is
                // touched.
                base.SetOrAddField("DefiningRole", value.Serialize());
            }
        }

        [CimField(true, false)]
        public virtual CimReference TargetElement
        {
            get
            {
                string xmlDoc = base.GetField("TargetElement")[0];
                return new CimReference("TargetElement", XmlNamespace, xmlDoc);
            }
            set
            {
                base.SetOrAddField("TargetElement", value.Serialize());
            }
        }

        public static Collection<CIM_RoleLimitedToTarget> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Wraps the list returned by the generic base Enumerate in a Collection of this type.
            return new Collection<CIM_RoleLimitedToTarget>(Enumerate<CIM_RoleLimitedToTarget>(client, cimKeys));
        }

        public static Collection<CIM_RoleLimitedToTarget> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_RoleLimitedToTarget>(Enumerate<CIM_RoleLimitedToTarget>(client));
        }

        public static void Delete(IWSManClient client)
        {
            Delete<CIM_RoleLimitedToTarget>(client);
        }

        public class CimKeys : CimBase.CimKeys
        {
            public virtual CimReference DefiningRole
            {
                get
                {
                    // Keys store the Serialize(true) form and read it back through the static
                    // CimReference.Deserialize, unlike the instance property, which constructs a
                    // reference from name, namespace and text.
                    return CimReference.Deserialize(base.GetKey("DefiningRole"));
                }
                set
                {
                    SetOrAddKey("DefiningRole", value.Serialize(true));
                }
            }

            public virtual CimReference TargetElement
            {
                get
                {
                    return CimReference.Deserialize(base.GetKey("TargetElement"));
                }
                set
                {
                    SetOrAddKey("TargetElement", value.Serialize(true));
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
