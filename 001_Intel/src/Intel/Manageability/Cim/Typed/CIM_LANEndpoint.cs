using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_LANEndpoint, a communication endpoint on a LAN, identified by its LAN ID.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LANEndpoint")]
    [XmlRootAttribute("CIM_LANEndpoint", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LANEndpoint", IsNullable = false)]
    public class CIM_LANEndpoint : CIM_ProtocolEndpoint
    {
        public CIM_LANEndpoint()
        {
        }

        public CIM_LANEndpoint(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_LANEndpoint(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveLANID()
        {
            RemoveField("LANID");
        }

        public virtual bool LANIDExist
        {
            get
            {
                return ContainsField("LANID");
            }
        }

        [CimField(false, false)]
        public virtual string LANID
        {
            get
            {
                return GetField("LANID")[0];
            }
            set
            {
                SetOrAddField("LANID", value);
            }
        }

        public static Collection<CIM_LANEndpoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_LANEndpoint>(CimBase.Enumerate<CIM_LANEndpoint>(client, cimKeys));
        }

        public static Collection<CIM_LANEndpoint> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_LANEndpoint>(CimBase.Enumerate<CIM_LANEndpoint>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_LANEndpoint>(client);
        }


        /// <summary>
        /// Keys that pick CIM_LANEndpoint instances.
        /// </summary>
        public new class CimKeys : CIM_ProtocolEndpoint.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
