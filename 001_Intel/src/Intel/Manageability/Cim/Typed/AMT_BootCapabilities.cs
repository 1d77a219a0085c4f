using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_BootCapabilities, the boot options the firmware supports.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_BootCapabilities")]
    [XmlRootAttribute("AMT_BootCapabilities", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_BootCapabilities", IsNullable = false)]
    public class AMT_BootCapabilities : CIM_Capabilities
    {
        public AMT_BootCapabilities()
        {
        }

        public AMT_BootCapabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_BootCapabilities(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveAMTSecureBootControl()
        {
            RemoveField("AMTSecureBootControl");
        }

        public virtual bool AMTSecureBootControlExist
        {
            get
            {
                return ContainsField("AMTSecureBootControl");
            }
        }

        [CimField(false, false)]
        public virtual bool AMTSecureBootControl
        {
            get
            {
                return bool.Parse(this["AMTSecureBootControl"][0]);
            }
            set
            {
                SetOrAddField("AMTSecureBootControl", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveConfigurationDataReset()
        {
            RemoveField("ConfigurationDataReset");
        }

        public virtual bool ConfigurationDataResetExist
        {
            get
            {
                return ContainsField("ConfigurationDataReset");
            }
        }

        [CimField(false, false)]
        public virtual bool ConfigurationDataReset
        {
            get
            {
                return bool.Parse(this["ConfigurationDataReset"][0]);
            }
            set
            {
                SetOrAddField("ConfigurationDataReset", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveForceUEFIHTTPSBoot()
        {
            RemoveField("ForceUEFIHTTPSBoot");
        }

        public virtual bool ForceUEFIHTTPSBootExist
        {
            get
            {
                return ContainsField("ForceUEFIHTTPSBoot");
            }
        }

        [CimField(false, false)]
        public virtual bool ForceUEFIHTTPSBoot
        {
            get
            {
                return bool.Parse(this["ForceUEFIHTTPSBoot"][0]);
            }
            set
            {
                SetOrAddField("ForceUEFIHTTPSBoot", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveForceUEFIPBABoot()
        {
            RemoveField("ForceUEFIPBABoot");
        }

        public virtual bool ForceUEFIPBABootExist
        {
            get
            {
                return ContainsField("ForceUEFIPBABoot");
            }
        }

        [CimField(false, false)]
        public virtual bool ForceUEFIPBABoot
        {
            get
            {
                return bool.Parse(this["ForceUEFIPBABoot"][0]);
            }
            set
            {
                SetOrAddField("ForceUEFIPBABoot", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveForceWinREBoot()
        {
            RemoveField("ForceWinREBoot");
        }

        public virtual bool ForceWinREBootExist
        {
            get
            {
                return ContainsField("ForceWinREBoot");
            }
        }

        [CimField(false, false)]
        public virtual bool ForceWinREBoot
        {
            get
            {
                return bool.Parse(this["ForceWinREBoot"][0]);
            }
            set
            {
                SetOrAddField("ForceWinREBoot", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemovePlatformErase()
        {
            RemoveField("PlatformErase");
        }

        public virtual bool PlatformEraseExist
        {
            get
            {
                return ContainsField("PlatformErase");
            }
        }

        [CimField(false, false)]
        public virtual uint PlatformErase
        {
            get
            {
                return uint.Parse(this["PlatformErase"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("PlatformErase", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSecureErase()
        {
            RemoveField("SecureErase");
        }

        public virtual bool SecureEraseExist
        {
            get
            {
                return ContainsField("SecureErase");
            }
        }

        [CimField(false, false)]
        public virtual bool SecureErase
        {
            get
            {
                return bool.Parse(this["SecureErase"][0]);
            }
            set
            {
                SetOrAddField("SecureErase", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<AMT_BootCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_BootCapabilities>(CimBase.Enumerate<AMT_BootCapabilities>(client, cimKeys));
        }

        public static Collection<AMT_BootCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_BootCapabilities>(CimBase.Enumerate<AMT_BootCapabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_BootCapabilities>(client);
        }


        /// <summary>
        /// Keys that pick AMT_BootCapabilities instances.
        /// </summary>
        public new class CimKeys : CIM_Capabilities.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
