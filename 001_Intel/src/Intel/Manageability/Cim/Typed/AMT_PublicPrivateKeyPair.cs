using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_PublicPrivateKeyPair, a key pair held in the firmware; InstanceID is its key
    /// and DERKey its public key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicPrivateKeyPair")]
    [XmlRootAttribute("AMT_PublicPrivateKeyPair", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PublicPrivateKeyPair", IsNullable = false)]
    public class AMT_PublicPrivateKeyPair : CIM_Credential
    {
        public AMT_PublicPrivateKeyPair()
        {
        }

        public AMT_PublicPrivateKeyPair(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_PublicPrivateKeyPair(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveDERKey()
        {
            RemoveField("DERKey");
        }

        public virtual bool DERKeyExist
        {
            get
            {
                return ContainsField("DERKey");
            }
        }

        [CimField(false, false)]
        public virtual byte[] DERKey
        {
            get
            {
                return Convert.FromBase64String(GetField("DERKey")[0]);
            }
            set
            {
                SetOrAddField("DERKey", Convert.ToBase64String(value));
            }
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

        public static Collection<AMT_PublicPrivateKeyPair> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_PublicPrivateKeyPair>(CimBase.Enumerate<AMT_PublicPrivateKeyPair>(client, cimKeys));
        }

        public static Collection<AMT_PublicPrivateKeyPair> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_PublicPrivateKeyPair>(CimBase.Enumerate<AMT_PublicPrivateKeyPair>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_PublicPrivateKeyPair>(client);
        }


        /// <summary>
        /// Keys that pick AMT_PublicPrivateKeyPair instances.
        /// </summary>
        public new class CimKeys : CIM_Credential.CimKeys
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
