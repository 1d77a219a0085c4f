using System;
using System.Threading.Tasks;
using MeshInterface;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// various AMT Common methods
    /// </summary>
    public interface IAmtHelper
    {
        /// <summary>
        /// Gets the value of Endpoint Group Policy Info Block.
        /// </summary>
        PolicyInfoBlock EndpointGroupPolicyInfoBlock { get; }

        /// <summary>
        /// Gets the endpoint information block 
        /// </summary>
        /// <value>
        /// Contains the information about endpoint another device like AMT/CIRA capabilities, status 
        /// </value>
        NodeInfoBlock EndpointInfoBlock { get; }

        #region log

        /// <summary>
        /// Every log call is keyed by the requesting user's id, so entries can be traced back to
        /// that caller.
        /// </summary>
        void LogError(Guid userId, string message);
        void LogWarning(Guid userId, string message);
        void LogInfo(Guid userId, string message);
        void LogDebug(Guid userId, string message);

        #endregion

        /// <summary>
        /// The policy flag is nullable, so a call can check access rights and the endpoint without
        /// naming a web-service permission.
        /// </summary>
        Task<EndpointOpStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId, int targetAccessRightsValue, PolicyInfoBlock.WebServicePermissionFlags? targetPolicyToCheck = null);
    }
}
