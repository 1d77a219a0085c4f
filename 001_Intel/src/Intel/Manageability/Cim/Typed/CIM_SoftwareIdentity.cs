using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_SoftwareIdentity, a piece of software (such as a firmware component) and its
    /// version; InstanceID is its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SoftwareIdentity")]
    [XmlRootAttribute("CIM_SoftwareIdentity", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SoftwareIdentity", IsNullable = false)]
    public class CIM_SoftwareIdentity : CIM_LogicalElement
    {
        public CIM_SoftwareIdentity()
        {
        }

        public CIM_SoftwareIdentity(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_SoftwareIdentity(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public override string InstanceID
        {
            get
            {
                return GetField("InstanceID")[0];
            }
            set
            {
                SetOrAddField("InstanceID", value);
            }
        }

        public virtual void RemoveVersionString()
        {
            RemoveField("VersionString");
        }

        public virtual bool VersionStringExist
        {
            get
            {
                return ContainsField("VersionString");
            }
        }

        [CimField(false, false)]
        public virtual string VersionString
        {
            get
            {
                return GetField("VersionString")[0];
            }
            set
            {
                SetOrAddField("VersionString", value);
            }
        }

        public static Collection<CIM_SoftwareIdentity> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_SoftwareIdentity>(CimBase.Enumerate<CIM_SoftwareIdentity>(client, cimKeys));
        }

        public static Collection<CIM_SoftwareIdentity> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_SoftwareIdentity>(CimBase.Enumerate<CIM_SoftwareIdentity>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_SoftwareIdentity>(client);
        }


        /// <summary>
        /// Keys that pick CIM_SoftwareIdentity instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string InstanceID
            {
                get
                {
                    return GetKey("InstanceID");
                }
                set
                {
                    SetOrAddKey("InstanceID", value);
                }
            }
        }
    }
}
