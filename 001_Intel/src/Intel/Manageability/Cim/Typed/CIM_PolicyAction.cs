using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PolicyAction, an action taken by a policy rule, named by its system, its rule,
    /// its class and PolicyActionName.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PolicyAction")]
    [XmlRootAttribute("CIM_PolicyAction", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PolicyAction", IsNullable = false)]
    public class CIM_PolicyAction : CIM_ManagedElement
    {
        public CIM_PolicyAction()
        {
        }

        public CIM_PolicyAction(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PolicyAction(IWSManClient client)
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
        public virtual string PolicyActionName
        {
            get
            {
                return GetField("PolicyActionName")[0];
            }
            set
            {
                SetOrAddField("PolicyActionName", value);
            }
        }

        [CimField(true, true)]
        public virtual string PolicyRuleCreationClassName
        {
            get
            {
                return GetField("PolicyRuleCreationClassName")[0];
            }
            set
            {
                SetOrAddField("PolicyRuleCreationClassName", value);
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

        public static Collection<CIM_PolicyAction> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PolicyAction>(CimBase.Enumerate<CIM_PolicyAction>(client, cimKeys));
        }

        public static Collection<CIM_PolicyAction> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PolicyAction>(CimBase.Enumerate<CIM_PolicyAction>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PolicyAction>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PolicyAction instances.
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

            public virtual string PolicyActionName
            {
                get
                {
                    return GetKey("PolicyActionName");
                }
                set
                {
                    SetOrAddKey("PolicyActionName", value);
                }
            }

            public virtual string PolicyRuleCreationClassName
            {
                get
                {
                    return GetKey("PolicyRuleCreationClassName");
                }
                set
                {
                    SetOrAddKey("PolicyRuleCreationClassName", value);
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
