/*
 * Works out which OCR and RPE advanced boot options a device should end up with.
 * GetRpeAndOcrSupportedPlatformCapabilities reads the device's boot capabilities once through the
 * injected boot wrapper and reduces them to two support flags. GetOcrAndRpeNewState then filters a
 * requested option value against those flags. The class keeps no state besides the wrapper, so a
 * caller queries capabilities first and then passes both flags into the filter.
 */
using Intel.Manageability.Cim.Typed;
using MeshManageabilityServer.code.WsMan;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class BootOptionManager : IBootOptionManager
    {
        private readonly IWsManWrapperForBoot __wsManWrapperForBoot;

        public BootOptionManager(IWsManWrapperForBoot wsManWrapperForBoot)
        {
            __wsManWrapperForBoot = wsManWrapperForBoot;
        }

        /// <summary>
        /// Only the three exact values handled below are recognised; any other combination,
        /// including OcrAndRpeDisabled, yields OcrAndRpeDisabled. With both flags requested and only remote erase
        /// supported, the result drops to RpeOnly.
        /// </summary>
        public AdvancedBootOptions GetOcrAndRpeNewState(AdvancedBootOptions bootOptions, bool rpeSupported, bool ocrSupported)
        {
            var newBootOptions = AdvancedBootOptions.OcrAndRpeDisabled;
            // Cases match the whole value, not single bits. Example: OcrOnly|RpeOnly requested
            // with rpeSupported false and ocrSupported true reaches the third branch and yields
            // OcrOnly; with both false it keeps OcrAndRpeDisabled.
            switch (bootOptions)
            {
                case AdvancedBootOptions.OcrOnly | AdvancedBootOptions.RpeOnly:
                    if (rpeSupported & ocrSupported)
                    {
                        newBootOptions = bootOptions;
                    }
                    else if (rpeSupported)
                    {
                        newBootOptions = AdvancedBootOptions.RpeOnly;
                    }
                    else if (ocrSupported)
                    {
                        newBootOptions = AdvancedBootOptions.OcrOnly;
                    }
                    break;

                // A single requested option is kept only if its own flag is set; otherwise the
                // initial OcrAndRpeDisabled stands.
                case AdvancedBootOptions.RpeOnly:
                    if (rpeSupported)
                    {
                        newBootOptions = bootOptions;
                    }
                    break;

                case AdvancedBootOptions.OcrOnly:
                    if (ocrSupported)
                    {
                        newBootOptions = bootOptions;
                    }
                    break;

                default:
                    newBootOptions = AdvancedBootOptions.OcrAndRpeDisabled;
                    break;
            }

            return newBootOptions;
        }

        /// <summary>
        /// Makes one capability call per invocation. RPE support comes from bit 0 of PlatformErase
        /// as tested by CheckBitSet. OCR counts as supported when any of the three boot paths
        /// checked below reports support.
        /// </summary>
        public (bool rpeSupported, bool ocrSupported) GetRpeAndOcrSupportedPlatformCapabilities()
        {
            var bootCapabilities = __wsManWrapperForBoot.GetAmtBootCapabilities();
            var emaUtils = new EmaUtils();
            var rsePlatformSupported = emaUtils.CheckBitSet(bootCapabilities.PlatformErase, 0);
            var ocrPlatformSupported = IsOcrWinReBootSupported(bootCapabilities) || IsOcrUefiLocalIpBootSupported(bootCapabilities) || IsOcrUefiHttpBootSupported(bootCapabilities);
            return (rsePlatformSupported, ocrPlatformSupported);
        }

        /// <summary>
        /// A boot path counts only when its Exist flag and its own flag are both true. The two
        /// checks that follow use the same rule, and each throws ArgumentNullException on null
        /// capabilities.
        /// </summary>
        private bool IsOcrWinReBootSupported(AMT_BootCapabilities bootCapabilities)
        {
            if (bootCapabilities == null)
            {
                throw new ArgumentNullException(nameof(bootCapabilities));
            }
            return bootCapabilities.ForceWinREBootExist && bootCapabilities.ForceWinREBoot;
        }

        private bool IsOcrUefiLocalIpBootSupported(AMT_BootCapabilities bootCapabilities)
        {
            if (bootCapabilities == null)
            {
                throw new ArgumentNullException(nameof(bootCapabilities));
            }
            return bootCapabilities.ForceUEFIPBABootExist && bootCapabilities.ForceUEFIPBABoot;
        }

        private bool IsOcrUefiHttpBootSupported(AMT_BootCapabilities bootCapabilities)
        {
            if (bootCapabilities == null)
            {
                throw new ArgumentNullException(nameof(bootCapabilities));
            }
            return bootCapabilities.ForceUEFIHTTPSBootExist && bootCapabilities.ForceUEFIHTTPSBoot;
        }
    }
}
