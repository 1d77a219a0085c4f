/*
 * Declares the asynchronous contract for listing, adding and deleting alarm clocks on one
 * endpoint, addressed by a string id. Every call takes the caller's CallerUserInfo, and every
 * result carries an EndpointOpStatus.
 */
using System;
using System.Security;
using MeshServersCommon.code.Manageability;
using MeshServersCommon.code.TcpStack;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAlarmClockRepository
    {
        Task<Tuple<EndpointOpStatus, System.Collections.Generic.List<AmtAlarmClock>>> GetAlarmClocks (CallerUserInfo callerInfo, string endpointId);
        Task<EndpointOpStatus> PostAlarmClocks (CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId);
        /// <summary>
        /// Unlike the list and post calls, the status here is nullable, so callers must handle a
        /// null result.
        /// </summary>
        Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name);
    }
}
