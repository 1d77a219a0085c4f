using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Class for getting WsMan Class values for an endpoint.
    /// </summary>
    public class WsManBrowserRepository : IWsManBrowserRepository
    {
        private readonly IEndpointInfoManager _endpointInfoManager;
        /// <summary>
        /// Built once with false and passed as an int to the access check on every call. It is
        /// never changed after construction.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false);
        
        private readonly IAmtHelper _amtHelper;

        /// <summary>
        /// The endpoint manager falls back to an instance built with all-null arguments, and the
        /// AMT helper to one over the user and endpoint records, as the managers build theirs.
        /// </summary>
        public WsManBrowserRepository(IEndpointInfoManager endpointInfoManager = null, IAmtHelper amtHelper = null)
        {
            _endpointInfoManager = endpointInfoManager ?? new EndpointInfoManager(null, null, null, null, null);
            _amtHelper = amtHelper ?? new AmtHelper(new UserManagerWrapper(), new MeshServersCommon.code.DB.Repositories.EndpointRepository());
        }

        /// <summary>
        /// Get WsMan class value for the passed in endpoint GUID.
        /// GUID key - value pair is value the endpoint property name, and the value is the value ofproperty.
        /// </summary>
        /// <param name="endpointId">Endpoint system id.</param>
        /// <param name="callerInfo">User and API key ids.</param>
        /// <param name="wsmanClass">WsMan class type to get data for.</param>
        /// <returns> Return List of key value pair list containing Amt property and its value. </returns>
        public async Task<Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>> GetWsManClassData(
            string endpointId, CallerUserInfo callerInfo, WsManClass wsmanClass)
        {
            // A missing caller returns InternalServerError with no data rather than throwing.
            if (callerInfo == null)
            {
                return new Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>(
                    EndpointOpStatus.InternalServerError, null);
            }

            // The user's access to the endpoint is checked before any endpoint data is read. A
            // failed check passes its own status through with null data.
            EndpointOpStatus epCheckResult = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId,
                _accessRightsBasic.ToInt()).ConfigureAwait(false);
            if (epCheckResult != EndpointOpStatus.Success)
            {
                return new Tuple<EndpointOpStatus, List<List<KeyValuePair<string, string>>>>(epCheckResult, null);
            }

            return _endpointInfoManager.GetWsManClassData(callerInfo.userId, callerInfo.userName, endpointId,
                wsmanClass);
        }
    }
}
