using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Dependency, an association in which the Dependent element depends on the
    /// Antecedent element; both references are keys.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Dependency")]
    [XmlRootAttribute("CIM_Dependency", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Dependency", IsNullable = false)]
    public class CIM_Dependency : CimBase
    {
        public CIM_Dependency()
        {
        }

        public CIM_Dependency(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Dependency(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public virtual CimReference Antecedent
        {
            get
            {
                return new CimReference("Antecedent", XmlNamespace, GetField("Antecedent")[0]);
            }
            set
            {
                SetOrAddField("Antecedent", value.Serialize(false));
            }
        }

        [CimField(true, true)]
        public virtual CimReference Dependent
        {
            get
            {
                return new CimReference("Dependent", XmlNamespace, GetField("Dependent")[0]);
            }
            set
            {
                SetOrAddField("Dependent", value.Serialize(false));
            }
        }

        public static Collection<CIM_Dependency> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Dependency>(CimBase.Enumerate<CIM_Dependency>(client, cimKeys));
        }

        public static Collection<CIM_Dependency> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Dependency>(CimBase.Enumerate<CIM_Dependency>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Dependency>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Dependency instances.
        /// </summary>
        public class CimKeys : CimBase.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual CimReference Antecedent
            {
                get
                {
                    return CimReference.Deserialize(GetKey("Antecedent"));
                }
                set
                {
                    SetOrAddKey("Antecedent", value.Serialize(true));
                }
            }

            public virtual CimReference Dependent
            {
                get
                {
                    return CimReference.Deserialize(GetKey("Dependent"));
                }
                set
                {
                    SetOrAddKey("Dependent", value.Serialize(true));
                }
            }
        }
    }
}
