using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_CredentialContext, the association of a credential (ElementInContext) with the
    /// element that uses it (ElementProvidingContext); both references are keys.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_CredentialContext")]
    [XmlRootAttribute("CIM_CredentialContext", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_CredentialContext", IsNullable = false)]
    public class CIM_CredentialContext : CimBase
    {
        public CIM_CredentialContext()
        {
        }

        public CIM_CredentialContext(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_CredentialContext(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public virtual CimReference ElementInContext
        {
            get
            {
                return new CimReference("ElementInContext", XmlNamespace, GetField("ElementInContext")[0]);
            }
            set
            {
                SetOrAddField("ElementInContext", value.Serialize(false));
            }
        }

        [CimField(true, true)]
        public virtual CimReference ElementProvidingContext
        {
            get
            {
                return new CimReference("ElementProvidingContext", XmlNamespace, GetField("ElementProvidingContext")[0]);
            }
            set
            {
                SetOrAddField("ElementProvidingContext", value.Serialize(false));
            }
        }

        public static Collection<CIM_CredentialContext> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_CredentialContext>(CimBase.Enumerate<CIM_CredentialContext>(client, cimKeys));
        }

        public static Collection<CIM_CredentialContext> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_CredentialContext>(CimBase.Enumerate<CIM_CredentialContext>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_CredentialContext>(client);
        }


        /// <summary>
        /// Keys that pick CIM_CredentialContext instances.
        /// </summary>
        public class CimKeys : CimBase.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual CimReference ElementInContext
            {
                get
                {
                    return CimReference.Deserialize(GetKey("ElementInContext"));
                }
                set
                {
                    SetOrAddKey("ElementInContext", value.Serialize(true));
                }
            }

            public virtual CimReference ElementProvidingContext
            {
                get
                {
                    return CimReference.Deserialize(GetKey("ElementProvidingContext"));
                }
                set
                {
                    SetOrAddKey("ElementProvidingContext", value.Serialize(true));
                }
            }
        }
    }
}
