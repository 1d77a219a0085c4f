using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_BootSourceSetting, one device or method the system can boot from.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootSourceSetting")]
    [XmlRootAttribute("CIM_BootSourceSetting", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootSourceSetting", IsNullable = false)]
    public class CIM_BootSourceSetting : CIM_SettingData
    {
        public CIM_BootSourceSetting()
        {
        }

        public CIM_BootSourceSetting(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_BootSourceSetting(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveBIOSBootString()
        {
            RemoveField("BIOSBootString");
        }

        public virtual bool BIOSBootStringExist
        {
            get
            {
                return ContainsField("BIOSBootString");
            }
        }

        [CimField(false, false)]
        public virtual string BIOSBootString
        {
            get
            {
                return GetField("BIOSBootString")[0];
            }
            set
            {
                SetOrAddField("BIOSBootString", value);
            }
        }

        public virtual void RemoveBootString()
        {
            RemoveField("BootString");
        }

        public virtual bool BootStringExist
        {
            get
            {
                return ContainsField("BootString");
            }
        }

        [CimField(false, false)]
        public virtual string BootString
        {
            get
            {
                return GetField("BootString")[0];
            }
            set
            {
                SetOrAddField("BootString", value);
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

        public virtual void RemoveStructuredBootString()
        {
            RemoveField("StructuredBootString");
        }

        public virtual bool StructuredBootStringExist
        {
            get
            {
                return ContainsField("StructuredBootString");
            }
        }

        [CimField(false, false)]
        public virtual string StructuredBootString
        {
            get
            {
                return GetField("StructuredBootString")[0];
            }
            set
            {
                SetOrAddField("StructuredBootString", value);
            }
        }

        public static Collection<CIM_BootSourceSetting> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_BootSourceSetting>(CimBase.Enumerate<CIM_BootSourceSetting>(client, cimKeys));
        }

        public static Collection<CIM_BootSourceSetting> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_BootSourceSetting>(CimBase.Enumerate<CIM_BootSourceSetting>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_BootSourceSetting>(client);
        }


        /// <summary>
        /// Keys that pick CIM_BootSourceSetting instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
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
