using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ProtocolEndpoint, a communication endpoint with its protocol type.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ProtocolEndpoint")]
    [XmlRootAttribute("CIM_ProtocolEndpoint", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ProtocolEndpoint", IsNullable = false)]
    public class CIM_ProtocolEndpoint : CIM_ServiceAccessPoint
    {
        public CIM_ProtocolEndpoint()
        {
        }

        public CIM_ProtocolEndpoint(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ProtocolEndpoint(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveProtocolIFType()
        {
            RemoveField("ProtocolIFType");
        }

        public virtual bool ProtocolIFTypeExist
        {
            get
            {
                return ContainsField("ProtocolIFType");
            }
        }

        [CimField(false, false)]
        public virtual ushort ProtocolIFType
        {
            get
            {
                return ushort.Parse(this["ProtocolIFType"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("ProtocolIFType", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_ProtocolEndpoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ProtocolEndpoint>(CimBase.Enumerate<CIM_ProtocolEndpoint>(client, cimKeys));
        }

        public static Collection<CIM_ProtocolEndpoint> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ProtocolEndpoint>(CimBase.Enumerate<CIM_ProtocolEndpoint>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ProtocolEndpoint>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ProtocolEndpoint instances.
        /// </summary>
        public new class CimKeys : CIM_ServiceAccessPoint.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
