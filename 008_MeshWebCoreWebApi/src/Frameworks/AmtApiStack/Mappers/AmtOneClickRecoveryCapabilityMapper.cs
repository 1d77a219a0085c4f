/*
 * Builds a OneClickRecovery capability object from AMT boot capabilities, the CIM boot service
 * state and the enumerated boot source settings. Nothing is filled in unless the boot service
 * reports one of two enabled-state values and secure boot control is present and set. When both
 * hold, HTTPS, local PBA and WinRE boot are each checked separately. Each option needs its
 * capability flag to exist and be true, and some boot source's structured boot string must contain
 * the matching marker.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability.Cim.Typed;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Mappers
{
    public class AmtOneClickRecoveryCapabilityMapper
    {
        /// <summary>
        /// Marker for HTTPS boot. Because "-HTTPS" follows "Option" directly, this string does not
        /// contain the generic marker below. A source carrying only this marker therefore does not
        /// satisfy the WinRE or local PBA checks.
        /// </summary>
        private const string HttpsBootSourceSupported = "Intel(r)AMT:OCR-UEFI-Boot-Option-HTTPS:1";
        /// <summary>
        /// Shared by the WinRE and local PBA checks, so one source containing this prefix, colon
        /// included, serves both, each still gated by its own capability flag.
        /// </summary>
        private const string BootSourceSupported = "Intel(r)AMT:OCR-UEFI-Boot-Option:";

        public OneClickRecovery CreateOneClickRecoveryCapabilityObject(
            AMT_BootCapabilities bootCapabilities,
            CIM_BootService bootService,
            IEnumerable<CIM_BootSourceSetting> bootSourceSetting)
        {
            var oneClickRecoveryCapabilityObject = new OneClickRecovery();

            // Short-circuit evaluation means secure boot control is not read when OCR is off, and
            // the boot source sequence is never enumerated on this early-return path.
            if (!IsOcrEnabled(bootService) || !IsSecureBootControlEnabled(bootCapabilities))
            {
                return oneClickRecoveryCapabilityObject;
            }
            // Materialized once so the three checks below can each scan the list without
            // enumerating the source sequence again.
            var cimBootSourceSettingList = bootSourceSetting.ToList();
            oneClickRecoveryCapabilityObject.HttpsBoot = GetOneClickRecoveryHttpsBoot(bootCapabilities, cimBootSourceSettingList);
            oneClickRecoveryCapabilityObject.LocalPbaBoot = GetOneClickRecoveryLocalPbaBoot(bootCapabilities, cimBootSourceSettingList);
            oneClickRecoveryCapabilityObject.WinReBoot = GetOneClickRecoveryWinReBoot(bootCapabilities, cimBootSourceSettingList);
            return oneClickRecoveryCapabilityObject;
        }

        /// <summary>
        /// Check boot service for OCR settings
        /// </summary>
        /// <param name="bootService"></param>
        /// <returns></returns>
        private static bool IsOcrEnabled(CIM_BootService bootService)
        {
            // EnabledState is compared only when EnabledStateExist is true; any value other than
            // these two leaves every OCR option unset.
            return bootService.EnabledStateExist &&
                   (bootService.EnabledState == 32771 || bootService.EnabledState == 32769);
        }

        /// <summary>
        /// OCR requires secure boot control
        /// </summary>
        /// <param name="bootCapabilities"></param>
        /// <returns></returns>
        private static bool IsSecureBootControlEnabled(AMT_BootCapabilities bootCapabilities)
        {
            return bootCapabilities.AMTSecureBootControlExist &&
                   bootCapabilities.AMTSecureBootControl;
        }

        /// <summary>
        /// Check the capability that allows for booting from HTTPS
        /// </summary>
        /// <param name="bootCapabilities"></param>
        /// <param name="bootSourceSetting"></param>
        /// <returns>true for supported</returns>
        private static bool GetOneClickRecoveryHttpsBoot(
            AMT_BootCapabilities bootCapabilities,
            IEnumerable<CIM_BootSourceSetting> bootSourceSetting)
        {
            // Each Exist flag is tested before its value, so an absent property counts as
            // unsupported.
            return bootCapabilities.ForceUEFIHTTPSBootExist
                   && bootCapabilities.ForceUEFIHTTPSBoot
                   && ContainsUefiBootSourceString(bootSourceSetting, HttpsBootSourceSupported);
        }

        /// <summary>
        /// Check the capability that allows for booting local Windows Recovery image
        /// </summary>
        /// <param name="bootCapabilities"></param>
        /// <param name="bootSourceSetting"></param>
        /// <returns>true for supported</returns>
        private static bool GetOneClickRecoveryWinReBoot(
            AMT_BootCapabilities bootCapabilities,
            IEnumerable<CIM_BootSourceSetting> bootSourceSetting)
        {
            return bootCapabilities.ForceWinREBootExist
                   && bootCapabilities.ForceWinREBoot
                   && ContainsUefiBootSourceString(bootSourceSetting, BootSourceSupported);
        }

        /// <summary>
        /// Check the capability that allows for booting Intel LPBA
        /// </summary>
        /// <param name="bootCapabilities"></param>
        /// <param name="bootSourceSetting"></param>
        /// <returns>true for supported</returns>
        private static bool GetOneClickRecoveryLocalPbaBoot(
            AMT_BootCapabilities bootCapabilities,
            IEnumerable<CIM_BootSourceSetting> bootSourceSetting)
        {
            return bootCapabilities.ForceUEFIPBABootExist
                   && bootCapabilities.ForceUEFIPBABoot
                   && ContainsUefiBootSourceString(bootSourceSetting, BootSourceSupported);
        }

        private static bool ContainsUefiBootSourceString(
            IEnumerable<CIM_BootSourceSetting> cimBootSourceSetting,
            string structuredBootString)
        {
            // String.Contains is an ordinal, case-sensitive substring match. Sources without a
            // structured boot string are skipped, and an empty list gives false.
            return cimBootSourceSetting.Any(
                bootSourceSetting =>
                    bootSourceSetting.StructuredBootStringExist &&
                    bootSourceSetting.StructuredBootString.Contains(structuredBootString));
        }
    }
}
