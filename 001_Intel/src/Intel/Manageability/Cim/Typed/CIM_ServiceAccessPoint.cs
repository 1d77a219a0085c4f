/*
 * Models a CIM enabled logical element whose key fields, as exposed through CimKeys, are four
 * strings: CreationClassName, Name, SystemCreationClassName and SystemName. Each is stored as
 * plain text in the inherited field store. The nested CimKeys exposes the same four names, so a
 * selector can be built without a full instance. The class adds no methods or optional fields of
 * its own. The statics pass the class type to the generic CimBase enumeration and deletion
 * helpers.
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
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAccessPoint")]
    [XmlRootAttribute("CIM_ServiceAccessPoint", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ServiceAccessPoint", IsNullable = false)]
    public class CIM_ServiceAccessPoint : CIM_EnabledLogicalElement
    {
        public CIM_ServiceAccessPoint()
        {
        }
        /// <summary>
        /// The cast to IWSManClient picks the client overload of the base constructor; the XML then
        /// supplies all field values.
        /// </summary>
        public CIM_ServiceAccessPoint(string xml)
            : base(null as IWSManClient)
        {
            this.Deserialize(xml);
        }
        public CIM_ServiceAccessPoint(IWSManClient client)
            : base(client)
        {
        }
        [CimField(true, true)]
        public virtual string CreationClassName
        {
            get
            {
                // Returns the first stored value unchanged; nothing is parsed, so any text is
                // accepted.
                string result = base.GetField("CreationClassName")[0];
                return result;
            }
            set
            {
                // Stores the string as given.
                base.SetOrAddField("CreationClassName", value);
            }
        }
        [CimField(true, true)]
        public override string Name
        {
            get
            {
                string result = base.GetField("Name")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("Name", value);
            }
        }
        [CimField(true, true)]
        public virtual string SystemCreationClassName
        {
            get
            {
                string result = base.GetField("SystemCreationClassName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("SystemCreationClassName", value);
            }
        }
        [CimField(true, true)]
        public virtual string SystemName
        {
            get
            {
                string result = base.GetField("SystemName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("SystemName", value);
            }
        }


        /// <summary>
        /// cimKeys accepts any CimBase.CimKeys; pass a CIM_ServiceAccessPoint.CimKeys to select by
        /// these four fields.
        /// </summary>
        public static Collection<CIM_ServiceAccessPoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ServiceAccessPoint>(Enumerate<CIM_ServiceAccessPoint>(client, cimKeys));
        }

        public static Collection<CIM_ServiceAccessPoint> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ServiceAccessPoint>(Enumerate<CIM_ServiceAccessPoint>(client));
        }

        public static void Delete(IWSManClient client)
        {
            // Only the client and the type reach the generic base Delete.
            Delete<CIM_ServiceAccessPoint>(client);
        }

        /// <summary>
        /// new hides CIM_EnabledLogicalElement.CimKeys under the same nested name while inheriting
        /// from it, so CIM_ServiceAccessPoint.CimKeys resolves to this class.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElement.CimKeys
        {
            public virtual string CreationClassName
            {
                get
                {
                    return base.GetKey("CreationClassName");
                }
                set
                {
                    // Key strings are stored without conversion, exactly as the getter returns
                    // them.
                    SetOrAddKey("CreationClassName", value);
                }
            }

            public virtual string Name
            {
                get
                {
                    return base.GetKey("Name");
                }
                set
                {
                    SetOrAddKey("Name", value);
                }
            }

            public virtual string SystemCreationClassName
            {
                get
                {
                    return base.GetKey("SystemCreationClassName");
                }
                set
                {
                    SetOrAddKey("SystemCreationClassName", value);
                }
            }

            public virtual string SystemName
            {
                get
                {
                    return base.GetKey("SystemName");
                }
                set
                {
                    SetOrAddKey("SystemName", value);
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
