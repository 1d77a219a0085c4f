using System.Collections.Generic;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// various AMT Common methods
    /// </summary>
    public interface IAmtPlatformCapabilities
    {

        /// <summary>
        /// returns the current boot capabilities of the platform 
        /// </summary>
        /// <returns></returns>
        EndpointAmtBootCapabilities GetPlatformCapabilities(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);

        /// <summary>
        /// returns the Web UI state of the platform 
        /// </summary>
        /// <returns>enabled state is ManageabilityStack.WsAmtAdmin.AMT_WebUIService.EnumValue.RUNSTATE_ONLY; disabled state is ManageabilityStack.WsAmtAdmin.AMT_WebUIService.EnumValue. SHUTDOWN - DEPRECATED</returns>
        int GetWebUiState(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);

        /// <summary>
        /// Gets a list of all BootSourceSettings with neither "PXE" nor "Secure Erase" in their instance ID
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="userId"></param>
        /// <param name="endpointId"></param>
        /// <param name="wsManClient"></param>
        /// <returns>A list of the CIM_BootSourceSetting objects representing the available OCR boot options</returns>
        List<CIM_BootSourceSetting> GetOcrBootSourceSettings(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);

        /// <summary>
        /// Retrieves Kvm modern encoding options from the target endpoint.
        /// </summary>
        /// <param name="userId">Guid containing ID identifying the user in context of the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="wsManClient">The WsManCleint instance</param>
        /// <returns>kvmquality, kvmtile enabled, kvmTile Supported.</returns>
        (bool success, bool modernEncodingOptions, bool legacyModePreferred) GetKvmModernEncodingOptions(System.Guid userId, string endpointId, IWSManClient wsManClient);
    }
}
