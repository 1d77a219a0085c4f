using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_SettingData, a set of configuration values of a managed element; InstanceID is
    /// its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SettingData")]
    [XmlRootAttribute("CIM_SettingData", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SettingData", IsNullable = false)]
    public class CIM_SettingData : CIM_ManagedElement
    {
        public CIM_SettingData()
        {
        }

        public CIM_SettingData(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_SettingData(IWSManClient client)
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

        public static Collection<CIM_SettingData> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_SettingData>(CimBase.Enumerate<CIM_SettingData>(client, cimKeys));
        }

        public static Collection<CIM_SettingData> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_SettingData>(CimBase.Enumerate<CIM_SettingData>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_SettingData>(client);
        }


        /// <summary>
        /// Keys that pick CIM_SettingData instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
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
