using System.Collections.Generic;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    /// <summary>
    /// AMT platform capabilities management stack wrapper
    /// Realizes and wraps operations such as get, put and operational actions.
    /// </summary>
    public class AmtPlatformCapabilitiesWsManWrapper : IAmtPlatformCapabilitiesWsManWrapper
    {
        /// <summary>
        /// Get the boot capabilities.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public AMT_BootCapabilities GetAmtBootCapabilities(IWSManClient wsManClient)
        {
            // Each getter in this class builds a fresh instance and reads it from the device, so
            // results reflect the device at call time.
            var bootCapabilities = new AMT_BootCapabilities(wsManClient);
            bootCapabilities.Get();
            return bootCapabilities;
        }

        /// <summary>
        /// Gets the status of WEBUI app software in Amt firmware.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public ushort GetWebuiStatus(IWSManClient wsManClient)
        {
            var amtWebUiService = new AMT_WebUIService(wsManClient);
            amtWebUiService.Get();
            // The raw EnabledState value is returned unmapped, and callers interpret it.
            return amtWebUiService.EnabledState;
        }

        /// <summary>
        /// Get the CIM boot service.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public CIM_BootService GetCimBootService(IWSManClient wsManClient)
        {
            var cimBootService = new CIM_BootService(wsManClient);
            cimBootService.Get();
            return cimBootService;
        }

        /// <summary>
        /// Enumerate the CIM boot sources available to the client.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public IEnumerable<CIM_BootSourceSetting> EnumerateBootSourceSettings(IWSManClient wsManClient)
        {
            return CIM_BootSourceSetting.Enumerate(wsManClient);
        }

        /// <summary>
        /// Get the grayscale and zlib KVM redirection pixel format capabilities.
        /// </summary>
        /// <param name="wsManClient"></param>
        /// <returns>The grayscale and zlib support states as (grayscale, zlib)</returns>
        public (bool grayscale, bool zlib) GetKvmModernEncodingOptions(IWSManClient wsManClient)
        {
            var payload = new IPS_KVMRedirectionSettingData(wsManClient);
            payload.Get();

            // Only the two support flags are read. Tuple order is (grayscale, zlib), so swapping
            // names at a call site silently swaps the meanings.
            return (payload.GrayscalePixelFormatSupported, payload.ZlibControlSupported);
        }
    }
}
