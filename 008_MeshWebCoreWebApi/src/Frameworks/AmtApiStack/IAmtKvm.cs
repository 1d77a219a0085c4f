using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing various services provided by the module responsible for
    /// Kvm for target endpoint.
    /// </summary>
    public interface IAmtKvm
    {
        /// <summary>
        /// Gets the KVM Redirection Setting data object from AMT and stores it in a private member WsKvm
        /// </summary>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="wsManClient">instance of WSManClient</param>
        /// <returns>true if we are able to get the setting objects from WSMan</returns>
        bool GetKvmRedirectionSettingDataObject(Guid userId, string endpointId, IWSManClient wsManClient);

        /// <summary>
        /// Sets the default screen for the target endpoint while providing KVM service.
        /// </summary>
        /// <param name="userId">Guid containing ID identifying the user in context of the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="selection">the desired screen selection.</param>
        /// <returns>True if the new value is successfully applied on the target endpoint</returns>
        bool SetDefaultScreen(Guid userId, string endpointId, AmtKvmScreenSelection selection);
    }
}
