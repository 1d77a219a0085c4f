/*
 * Declares asynchronous read, add and delete of AMT alarm clocks on one endpoint, each given the
 * caller and the endpoint id as a string. The read pairs the endpoint status with the list in a
 * Tuple.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAlarmClockRepository
    {
        Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> GetAlarmClocks(CallerUserInfo callerInfo, string endpointId);
        Task<EndpointOpStatus> PostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId);
        /// <summary>
        /// Unlike the other two calls, delete returns a nullable EndpointOpStatus, so callers must
        /// handle null.
        /// </summary>
        Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name);
    }
}
