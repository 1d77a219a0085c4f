using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of AMT_BootSettingData, the options of the next boot (redirection, BIOS behaviour,
    /// secure and platform erase).
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_BootSettingData")]
    [XmlRootAttribute("AMT_BootSettingData", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_BootSettingData", IsNullable = false)]
    public class AMT_BootSettingData : CIM_SettingData
    {
        public AMT_BootSettingData()
        {
        }

        public AMT_BootSettingData(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public AMT_BootSettingData(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveBIOSLastStatus()
        {
            RemoveField("BIOSLastStatus");
        }

        public virtual bool BIOSLastStatusExist
        {
            get
            {
                return ContainsField("BIOSLastStatus");
            }
        }

        [CimField(false, false)]
        public virtual ushort[] BIOSLastStatus
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<ushort>(this["BIOSLastStatus"]);
            }
            set
            {
                SetOrAddField("BIOSLastStatus", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public virtual void RemoveBIOSPause()
        {
            RemoveField("BIOSPause");
        }

        public virtual bool BIOSPauseExist
        {
            get
            {
                return ContainsField("BIOSPause");
            }
        }

        [CimField(false, false)]
        public virtual bool BIOSPause
        {
            get
            {
                return bool.Parse(this["BIOSPause"][0]);
            }
            set
            {
                SetOrAddField("BIOSPause", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveBIOSSetup()
        {
            RemoveField("BIOSSetup");
        }

        public virtual bool BIOSSetupExist
        {
            get
            {
                return ContainsField("BIOSSetup");
            }
        }

        [CimField(false, false)]
        public virtual bool BIOSSetup
        {
            get
            {
                return bool.Parse(this["BIOSSetup"][0]);
            }
            set
            {
                SetOrAddField("BIOSSetup", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveBootMediaIndex()
        {
            RemoveField("BootMediaIndex");
        }

        public virtual bool BootMediaIndexExist
        {
            get
            {
                return ContainsField("BootMediaIndex");
            }
        }

        [CimField(false, false)]
        public virtual ushort BootMediaIndex
        {
            get
            {
                return ushort.Parse(this["BootMediaIndex"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("BootMediaIndex", value.ToString(CultureInfo.InvariantCulture));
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

        public virtual void RemoveEnforceSecureBoot()
        {
            RemoveField("EnforceSecureBoot");
        }

        public virtual bool EnforceSecureBootExist
        {
            get
            {
                return ContainsField("EnforceSecureBoot");
            }
        }

        [CimField(false, false)]
        public virtual bool EnforceSecureBoot
        {
            get
            {
                return bool.Parse(this["EnforceSecureBoot"][0]);
            }
            set
            {
                SetOrAddField("EnforceSecureBoot", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveFirmwareVerbosity()
        {
            RemoveField("FirmwareVerbosity");
        }

        public virtual bool FirmwareVerbosityExist
        {
            get
            {
                return ContainsField("FirmwareVerbosity");
            }
        }

        [CimField(false, false)]
        public virtual byte FirmwareVerbosity
        {
            get
            {
                return byte.Parse(this["FirmwareVerbosity"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("FirmwareVerbosity", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveForcedProgressEvents()
        {
            RemoveField("ForcedProgressEvents");
        }

        public virtual bool ForcedProgressEventsExist
        {
            get
            {
                return ContainsField("ForcedProgressEvents");
            }
        }

        [CimField(false, false)]
        public virtual bool ForcedProgressEvents
        {
            get
            {
                return bool.Parse(this["ForcedProgressEvents"][0]);
            }
            set
            {
                SetOrAddField("ForcedProgressEvents", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveIDERBootDevice()
        {
            RemoveField("IDERBootDevice");
        }

        public virtual bool IDERBootDeviceExist
        {
            get
            {
                return ContainsField("IDERBootDevice");
            }
        }

        [CimField(false, false)]
        public virtual ushort IDERBootDevice
        {
            get
            {
                return ushort.Parse(this["IDERBootDevice"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("IDERBootDevice", value.ToString(CultureInfo.InvariantCulture));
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

        public virtual void RemoveLockKeyboard()
        {
            RemoveField("LockKeyboard");
        }

        public virtual bool LockKeyboardExist
        {
            get
            {
                return ContainsField("LockKeyboard");
            }
        }

        [CimField(false, false)]
        public virtual bool LockKeyboard
        {
            get
            {
                return bool.Parse(this["LockKeyboard"][0]);
            }
            set
            {
                SetOrAddField("LockKeyboard", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLockPowerButton()
        {
            RemoveField("LockPowerButton");
        }

        public virtual bool LockPowerButtonExist
        {
            get
            {
                return ContainsField("LockPowerButton");
            }
        }

        [CimField(false, false)]
        public virtual bool LockPowerButton
        {
            get
            {
                return bool.Parse(this["LockPowerButton"][0]);
            }
            set
            {
                SetOrAddField("LockPowerButton", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLockResetButton()
        {
            RemoveField("LockResetButton");
        }

        public virtual bool LockResetButtonExist
        {
            get
            {
                return ContainsField("LockResetButton");
            }
        }

        [CimField(false, false)]
        public virtual bool LockResetButton
        {
            get
            {
                return bool.Parse(this["LockResetButton"][0]);
            }
            set
            {
                SetOrAddField("LockResetButton", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLockSleepButton()
        {
            RemoveField("LockSleepButton");
        }

        public virtual bool LockSleepButtonExist
        {
            get
            {
                return ContainsField("LockSleepButton");
            }
        }

        [CimField(false, false)]
        public virtual bool LockSleepButton
        {
            get
            {
                return bool.Parse(this["LockSleepButton"][0]);
            }
            set
            {
                SetOrAddField("LockSleepButton", value.ToString().ToLower(CultureInfo.InvariantCulture));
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
        public virtual bool PlatformErase
        {
            get
            {
                return bool.Parse(this["PlatformErase"][0]);
            }
            set
            {
                SetOrAddField("PlatformErase", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveReflashBIOS()
        {
            RemoveField("ReflashBIOS");
        }

        public virtual bool ReflashBIOSExist
        {
            get
            {
                return ContainsField("ReflashBIOS");
            }
        }

        [CimField(false, false)]
        public virtual bool ReflashBIOS
        {
            get
            {
                return bool.Parse(this["ReflashBIOS"][0]);
            }
            set
            {
                SetOrAddField("ReflashBIOS", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveRSEPassword()
        {
            RemoveField("RSEPassword");
        }

        public virtual bool RSEPasswordExist
        {
            get
            {
                return ContainsField("RSEPassword");
            }
        }

        [CimField(false, false)]
        public virtual string RSEPassword
        {
            get
            {
                return GetField("RSEPassword")[0];
            }
            set
            {
                SetOrAddField("RSEPassword", value);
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

        public virtual void RemoveUefiBootNumberOfParams()
        {
            RemoveField("UefiBootNumberOfParams");
        }

        public virtual bool UefiBootNumberOfParamsExist
        {
            get
            {
                return ContainsField("UefiBootNumberOfParams");
            }
        }

        [CimField(false, false)]
        public virtual uint UefiBootNumberOfParams
        {
            get
            {
                return uint.Parse(this["UefiBootNumberOfParams"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("UefiBootNumberOfParams", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveUefiBootParametersArray()
        {
            RemoveField("UefiBootParametersArray");
        }

        public virtual bool UefiBootParametersArrayExist
        {
            get
            {
                return ContainsField("UefiBootParametersArray");
            }
        }

        [CimField(false, false)]
        public virtual byte[] UefiBootParametersArray
        {
            get
            {
                return Convert.FromBase64String(GetField("UefiBootParametersArray")[0]);
            }
            set
            {
                SetOrAddField("UefiBootParametersArray", Convert.ToBase64String(value));
            }
        }

        public virtual void RemoveUseIDER()
        {
            RemoveField("UseIDER");
        }

        public virtual bool UseIDERExist
        {
            get
            {
                return ContainsField("UseIDER");
            }
        }

        [CimField(false, false)]
        public virtual bool UseIDER
        {
            get
            {
                return bool.Parse(this["UseIDER"][0]);
            }
            set
            {
                SetOrAddField("UseIDER", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveUserPasswordBypass()
        {
            RemoveField("UserPasswordBypass");
        }

        public virtual bool UserPasswordBypassExist
        {
            get
            {
                return ContainsField("UserPasswordBypass");
            }
        }

        [CimField(false, false)]
        public virtual bool UserPasswordBypass
        {
            get
            {
                return bool.Parse(this["UserPasswordBypass"][0]);
            }
            set
            {
                SetOrAddField("UserPasswordBypass", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveUseSafeMode()
        {
            RemoveField("UseSafeMode");
        }

        public virtual bool UseSafeModeExist
        {
            get
            {
                return ContainsField("UseSafeMode");
            }
        }

        [CimField(false, false)]
        public virtual bool UseSafeMode
        {
            get
            {
                return bool.Parse(this["UseSafeMode"][0]);
            }
            set
            {
                SetOrAddField("UseSafeMode", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveUseSOL()
        {
            RemoveField("UseSOL");
        }

        public virtual bool UseSOLExist
        {
            get
            {
                return ContainsField("UseSOL");
            }
        }

        [CimField(false, false)]
        public virtual bool UseSOL
        {
            get
            {
                return bool.Parse(this["UseSOL"][0]);
            }
            set
            {
                SetOrAddField("UseSOL", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<AMT_BootSettingData> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_BootSettingData>(CimBase.Enumerate<AMT_BootSettingData>(client, cimKeys));
        }

        public static Collection<AMT_BootSettingData> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_BootSettingData>(CimBase.Enumerate<AMT_BootSettingData>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<AMT_BootSettingData>(client);
        }


        /// <summary>
        /// Keys that pick AMT_BootSettingData instances.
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
