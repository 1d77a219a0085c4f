using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_SecIOService, the secure I/O service, with the screen the user consent code is
    /// shown on.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_SecIOService")]
    [XmlRootAttribute("IPS_SecIOService", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_SecIOService", IsNullable = false)]
    public class IPS_SecIOService : CIM_Service
    {
        public IPS_SecIOService()
        {
        }

        public IPS_SecIOService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_SecIOService(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveDefaultScreen()
        {
            RemoveField("DefaultScreen");
        }

        public virtual bool DefaultScreenExist
        {
            get
            {
                return ContainsField("DefaultScreen");
            }
        }

        [CimField(false, false)]
        public virtual byte DefaultScreen
        {
            get
            {
                return byte.Parse(this["DefaultScreen"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("DefaultScreen", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<IPS_SecIOService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_SecIOService>(CimBase.Enumerate<IPS_SecIOService>(client, cimKeys));
        }

        public static Collection<IPS_SecIOService> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_SecIOService>(CimBase.Enumerate<IPS_SecIOService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_SecIOService>(client);
        }


        /// <summary>
        /// Keys that pick IPS_SecIOService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
