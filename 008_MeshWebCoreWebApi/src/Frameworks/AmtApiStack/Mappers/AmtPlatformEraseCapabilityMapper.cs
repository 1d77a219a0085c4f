/*
 * Maps the platform erase fields of AMT boot capabilities to a PlatformErase object, decoding
 * individual bits of the PlatformErase value into named flags. An absent PlatformErase property
 * yields a default object.
 */
using System.Linq;
using Intel.Manageability.Cim.Typed;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Mappers
{
    public class AmtPlatformEraseCapabilityMapper
    {
        public PlatformErase CreatePlatformEraseCapabilityObject(
            AMT_BootCapabilities bootCapabilities)
        {
            return bootCapabilities.PlatformEraseExist
                ? CreatePlatformEraseObject(bootCapabilities)
                : new PlatformErase();
        }

        /// <summary>
        /// Create the platform erase object
        /// </summary>
        /// <param name="bootCapabilities"></param>
        /// <returns></returns>
        private static PlatformErase CreatePlatformEraseObject(
            AMT_BootCapabilities bootCapabilities)
        {
            var platformErase = ReadPlatformEraseBits(bootCapabilities.PlatformErase);
            // Set after bit decoding regardless of bit 0, so CsmeUnconfigure is filled even when
            // platform erase itself is reported unsupported.
            platformErase.CsmeUnconfigure = bootCapabilities.ConfigurationDataReset;
            return platformErase;
        }

        /// <summary>
        /// Fill out the platform erase settings from DMTF BootCapabilities object
        /// </summary>
        /// <param name="platformErase"></param>
        /// <returns></returns>
        private static PlatformErase ReadPlatformEraseBits(uint platformErase)
        {
            var platformEraseObj = new PlatformErase();

            var emaUtils = new EmaUtils();

            platformEraseObj.PlatformEraseSupported = emaUtils.CheckBitSet(platformErase, 0);
            // Bit 0 gates the rest: when it is clear, the other erase flags are left unset even if
            // their bits are set. For example, a value with only bit 2 set still reports no SSD
            // erase.
            if (!platformEraseObj.PlatformEraseSupported)
            {
                return platformEraseObj;
            }
            platformEraseObj.SsdErase = emaUtils.CheckBitSet(platformErase, 2);
            platformEraseObj.TpmClear = emaUtils.CheckBitSet(platformErase, 6);
            platformEraseObj.ClearBiosNvmVars = emaUtils.CheckBitSet(platformErase, 25);
            platformEraseObj.BiosReloadConfig = emaUtils.CheckBitSet(platformErase, 26);

            return platformEraseObj;
        }
    }
}
