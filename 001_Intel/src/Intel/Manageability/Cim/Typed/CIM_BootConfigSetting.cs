using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_BootConfigSetting, a boot configuration and its ordered boot sources.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootConfigSetting")]
    [XmlRootAttribute("CIM_BootConfigSetting", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootConfigSetting", IsNullable = false)]
    public class CIM_BootConfigSetting : CIM_SettingData
    {
        public CIM_BootConfigSetting()
        {
        }

        public CIM_BootConfigSetting(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_BootConfigSetting(IWSManClient client)
            : base(client)
        {
        }

        public virtual uint ChangeBootOrder(CimReference[] inSource, out CimReference outJob)
        {
            ChangeBootOrder_INPUT input = new ChangeBootOrder_INPUT(XmlNamespace);
            if (inSource != null)
            {
                input.Source = inSource;
            }
            ChangeBootOrder_OUTPUT output;
            uint returnValue = Invoke("ChangeBootOrder", input, out output);
            outJob = output.ContainsField("Job") ? output.Job : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootConfigSetting", IsNullable = false)]
        private class ChangeBootOrder_INPUT : CimParams
        {
            public ChangeBootOrder_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual CimReference[] Source
            {
                set
                {
                    SetOrAddField("Source", Array.ConvertAll(value, reference => reference.Serialize(false)));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootConfigSetting", IsNullable = false)]
        private class ChangeBootOrder_OUTPUT : CimParams
        {
            public ChangeBootOrder_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference Job
            {
                get
                {
                    return new CimReference("Job", XmlNamespace, GetField("Job")[0]);
                }
            }
        }

        public static Collection<CIM_BootConfigSetting> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_BootConfigSetting>(CimBase.Enumerate<CIM_BootConfigSetting>(client, cimKeys));
        }

        public static Collection<CIM_BootConfigSetting> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_BootConfigSetting>(CimBase.Enumerate<CIM_BootConfigSetting>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_BootConfigSetting>(client);
        }


        /// <summary>
        /// Keys that pick CIM_BootConfigSetting instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
