using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_SystemPowerScheme, one of the power packages the firmware offers, identified
    /// by its scheme GUID; SetPowerScheme makes it the active one.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SystemPowerScheme")]
    [XmlRootAttribute("AMT_SystemPowerScheme", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SystemPowerScheme", IsNullable = false)]
    public class AMT_SystemPowerScheme : CIM_SettingData
    {
        public AMT_SystemPowerScheme()
        {
        }

        public AMT_SystemPowerScheme(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_SystemPowerScheme(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveSchemeGUID()
        {
            RemoveField("SchemeGUID");
        }

        public virtual bool SchemeGUIDExist
        {
            get
            {
                return ContainsField("SchemeGUID");
            }
        }

        [CimField(false, false)]
        public virtual string SchemeGUID
        {
            get
            {
                return GetField("SchemeGUID")[0];
            }
            set
            {
                SetOrAddField("SchemeGUID", value);
            }
        }

        public virtual uint SetPowerScheme()
        {
            SetPowerScheme_INPUT input = new SetPowerScheme_INPUT(XmlNamespace);
            SetPowerScheme_OUTPUT output;
            uint returnValue = Invoke("SetPowerScheme", input, out output);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SystemPowerScheme", IsNullable = false)]
        private class SetPowerScheme_INPUT : CimParams
        {
            public SetPowerScheme_INPUT(string ns)
                : base(ns)
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SystemPowerScheme", IsNullable = false)]
        private class SetPowerScheme_OUTPUT : CimParams
        {
            public SetPowerScheme_OUTPUT()
                : base("")
            {
            }
        }

        public static Collection<AMT_SystemPowerScheme> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_SystemPowerScheme>(CimBase.Enumerate<AMT_SystemPowerScheme>(client, cimKeys));
        }

        public static Collection<AMT_SystemPowerScheme> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_SystemPowerScheme>(CimBase.Enumerate<AMT_SystemPowerScheme>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_SystemPowerScheme>(client);
        }


        /// <summary>
        /// Keys that pick AMT_SystemPowerScheme instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
