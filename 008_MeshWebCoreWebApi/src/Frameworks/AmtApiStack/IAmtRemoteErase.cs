using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// setting AmtRemoteErase
    /// </summary>
    public interface IAmtRemoteErase
    {
        #region Query
        /// <summary>
        /// Gets the bios boot status values from AMT
        /// </summary>
        /// <param name="userName">string containing User making the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing id identifying entity in context of the request</param>
        /// <param name="wsManClient">The WsMan client instance</param>
        /// <returns>true if the erase bios configuration is obtained, false otherwise</returns>
        BiosBootStatus GetBiosBootStatus(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);
        #endregion

        #region Enable Remote Erase
        /// <summary>
        /// enables secure erase settings for a remote erase operation
        /// </summary>
        /// <param name="userName">string containing name of the user in context of the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing id identifying entity in context of the request</param>
        /// <param name="rsePassword">password for rse operation</param>
        /// <param name="wsManClient">The WsMan client instance</param>
        /// <returns>true if the rse setup is completed</returns>
        bool EnableSecureEraseSettings(string userName, System.Guid userId, string endpointId, string rsePassword, IWSManClient wsManClient);
        #endregion

        #region Reset Erase Settings
        /// <summary>
        /// resets the erase settings for a remote erase operation
        /// </summary>
        /// <param name="userName">string containing name of the user in context of the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing id identifying entity in context of the request</param>
        /// <param name="wsManClient">The WsMan client instance</param>
        /// <returns>true if the erase settings are reset</returns>
        bool ResetEraseSettings(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);
        #endregion

        #region Enable Platform Erase
        /// <summary>
        /// enables the settings for Platform Erase
        /// </summary>
        /// <param name="userId">Guid containing ID identifying the user in context of the request</param>
        /// <param name="endpointId">string containing ID identifying the entity in context of the request</param>
        /// <param name="platformErase">InstanceId, Operation, AuxiliaryPassword</param>
        /// <returns>true if the setup for platform erase is completed successfully, false otherwise</returns>
        bool EnablePlatformEraseSettings(string userName, System.Guid userId, string endpointId, PlatformErase platformErase, IWSManClient wsManClient);
        #endregion

        #region Unconfigure CSME
        /// <summary>
        /// Unconfigures the CSME image
        /// </summary>
        /// <param name="userId">Guid containing ID identifying the user in context of the request</param>
        /// <param name="endpointId">string containing ID identifying the entity in context of the request</param>
        /// <param name="platformErase">InstanceId, Operation, AuxiliaryPassword</param>
        /// <returns>true if the command for Csme Erase is set successfully, false otherwise</returns>
        bool UnconfigureCsme(string userName, System.Guid userId, string endpointId, PlatformErase platformErase, IWSManClient wsManClient);
        #endregion
    }
}
