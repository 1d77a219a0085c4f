using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_KVMRedirectionSettingData, the settings of KVM redirection: the default screen
    /// and the pixel formats and compression supported.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_KVMRedirectionSettingData")]
    [XmlRootAttribute("IPS_KVMRedirectionSettingData", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_KVMRedirectionSettingData", IsNullable = false)]
    public class IPS_KVMRedirectionSettingData : CIM_SettingData
    {
        public IPS_KVMRedirectionSettingData()
        {
        }

        public IPS_KVMRedirectionSettingData(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_KVMRedirectionSettingData(IWSManClient client)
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

        public virtual void RemoveGrayscalePixelFormatSupported()
        {
            RemoveField("GrayscalePixelFormatSupported");
        }

        public virtual bool GrayscalePixelFormatSupportedExist
        {
            get
            {
                return ContainsField("GrayscalePixelFormatSupported");
            }
        }

        [CimField(false, false)]
        public virtual bool GrayscalePixelFormatSupported
        {
            get
            {
                return bool.Parse(this["GrayscalePixelFormatSupported"][0]);
            }
            set
            {
                SetOrAddField("GrayscalePixelFormatSupported", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveZlibControlSupported()
        {
            RemoveField("ZlibControlSupported");
        }

        public virtual bool ZlibControlSupportedExist
        {
            get
            {
                return ContainsField("ZlibControlSupported");
            }
        }

        [CimField(false, false)]
        public virtual bool ZlibControlSupported
        {
            get
            {
                return bool.Parse(this["ZlibControlSupported"][0]);
            }
            set
            {
                SetOrAddField("ZlibControlSupported", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<IPS_KVMRedirectionSettingData> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_KVMRedirectionSettingData>(CimBase.Enumerate<IPS_KVMRedirectionSettingData>(client, cimKeys));
        }

        public static Collection<IPS_KVMRedirectionSettingData> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_KVMRedirectionSettingData>(CimBase.Enumerate<IPS_KVMRedirectionSettingData>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_KVMRedirectionSettingData>(client);
        }


        /// <summary>
        /// Keys that pick IPS_KVMRedirectionSettingData instances.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
