/*
 * Declares asynchronous listing, creation and deletion of AMT alarm clocks on one endpoint,
 * identified by string id, for a calling user.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAlarmClockRepository
    {
        /// <summary>
        /// The listing returns the operation status paired with the clocks in a Tuple.
        /// </summary>
        Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> GetAlarmClocks(CallerUserInfo callerInfo, string endpointId);
        Task<EndpointOpStatus> PostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId);
        /// <summary>
        /// This method returns a nullable EndpointOpStatus, unlike PostAlarmClocks.
        /// </summary>
        Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name);
    }
}
