using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PolicyRule, a rule of conditions and actions, named by its system, its class
    /// and PolicyRuleName.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PolicyRule")]
    [XmlRootAttribute("CIM_PolicyRule", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PolicyRule", IsNullable = false)]
    public class CIM_PolicyRule : CIM_ManagedElement
    {
        public CIM_PolicyRule()
        {
        }

        public CIM_PolicyRule(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PolicyRule(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public virtual string CreationClassName
        {
            get
            {
                return GetField("CreationClassName")[0];
            }
            set
            {
                SetOrAddField("CreationClassName", value);
            }
        }

        [CimField(true, true)]
        public virtual string PolicyRuleName
        {
            get
            {
                return GetField("PolicyRuleName")[0];
            }
            set
            {
                SetOrAddField("PolicyRuleName", value);
            }
        }

        [CimField(true, true)]
        public virtual string SystemCreationClassName
        {
            get
            {
                return GetField("SystemCreationClassName")[0];
            }
            set
            {
                SetOrAddField("SystemCreationClassName", value);
            }
        }

        [CimField(true, true)]
        public virtual string SystemName
        {
            get
            {
                return GetField("SystemName")[0];
            }
            set
            {
                SetOrAddField("SystemName", value);
            }
        }

        public static Collection<CIM_PolicyRule> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PolicyRule>(CimBase.Enumerate<CIM_PolicyRule>(client, cimKeys));
        }

        public static Collection<CIM_PolicyRule> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PolicyRule>(CimBase.Enumerate<CIM_PolicyRule>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PolicyRule>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PolicyRule instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string CreationClassName
            {
                get
                {
                    return GetKey("CreationClassName");
                }
                set
                {
                    SetOrAddKey("CreationClassName", value);
                }
            }

            public virtual string PolicyRuleName
            {
                get
                {
                    return GetKey("PolicyRuleName");
                }
                set
                {
                    SetOrAddKey("PolicyRuleName", value);
                }
            }

            public virtual string SystemCreationClassName
            {
                get
                {
                    return GetKey("SystemCreationClassName");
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
                    return GetKey("SystemName");
                }
                set
                {
                    SetOrAddKey("SystemName", value);
                }
            }
        }
    }
}
