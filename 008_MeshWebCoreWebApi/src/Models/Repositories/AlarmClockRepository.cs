/*
 * Provides read, create and delete of alarm clocks on an endpoint, with each operation gated by a
 * permission check. The public methods validate callerInfo synchronously and then return a task
 * from a private async method, so a null caller throws at the call rather than inside the returned
 * task. Each private method asks IAmtHelper.CheckUserAndEndpointAsync whether the user has
 * power-operations rights on the endpoint. It returns a failing status unchanged and calls the
 * alarm clock manager only on Success.
 */
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager.AlarmClockManager;
using AmtAlarmClock = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.AmtAlarmClock;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AlarmClockRepository : IAlarmClockRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAlarmClockManager _alarmClockManager;

        /// <summary>
        /// An omitted or null manager falls back to a new AlarmClockManager.
        /// </summary>
        public AlarmClockRepository(IAmtHelper amtHelper, IAlarmClockManager alarmClockManager = null)
        {
            _amtHelper = amtHelper;
            _alarmClockManager = alarmClockManager ?? new AlarmClockManager();
        }

        public Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> GetAlarmClocks(CallerUserInfo callerInfo, string endpointId)
        {
            if (callerInfo is null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalGetAlarmClocks(callerInfo, endpointId);
        }

        public Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name)
        {
            if (callerInfo is null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalDeleteAlarmClocks(callerInfo, endpointId, name);
        }

        public Task<EndpointOpStatus> PostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId)
        {
            if (callerInfo is null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalPostAlarmClocks(callerInfo, amtAlarmClock, endpointId);
        }

        private async Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> InternalGetAlarmClocks(CallerUserInfo callerInfo, string endpointId)
        {

            // The required rights are an AccessRights value with only HasPowerOperationsAccess
            // set, converted to its integer form for the check.
            var statusCheck = await _amtHelper.CheckUserAndEndpointAsync(
                callerInfo.userId, 
                endpointId, 
                new AccessRights { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            if (statusCheck != EndpointOpStatus.Success)
                return new Tuple<EndpointOpStatus, List<AmtAlarmClock>>(statusCheck, null);

            // The manager call is synchronous. Its tuple becomes the task result, and the user
            // name is passed along with the user id.
            return _alarmClockManager.GetAlarmClocks(callerInfo.userId, callerInfo.userName, endpointId);
        }

        private async Task<EndpointOpStatus> InternalPostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId)
        {
            var statusCheck = await _amtHelper.CheckUserAndEndpointAsync(
                callerInfo.userId,
                endpointId,
                new AccessRights { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            if (statusCheck != EndpointOpStatus.Success)
                return statusCheck;

            // Reached only after the power-operations check succeeds. The manager receives the
            // caller's id and name with the alarm clock to create.
            return _alarmClockManager.PostAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, amtAlarmClock);
        }

        private async Task<EndpointOpStatus?> InternalDeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name)
        {
            var statusCheck = await _amtHelper.CheckUserAndEndpointAsync(
                callerInfo.userId,
                endpointId,
                new AccessRights { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            // A failed check is returned as a non-null status. Only the manager's answer can shape
            // the rest of the nullable result.
            if (statusCheck != EndpointOpStatus.Success)
                return statusCheck;

            return _alarmClockManager.DeleteAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, name);

        }
    }
}
