using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using static MeshInterface.PolicyInfoBlock;
using AmtAlarmClock = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.AmtAlarmClock;

namespace MeshWebCore.WebApi.V13.Models.Repositories {
    /// <summary>
    /// Every operation first checks that the caller has power-operations rights on the endpoint.
    /// The alarm clock manager is called only when that check returns Success; otherwise the
    /// check's status is returned.
    /// </summary>
    public class AlarmClockRepository : IAlarmClockRepository {
        private readonly IAmtHelper _amtHelper;
        private readonly IAlarmClockManager _alarmClockManager;

        public AlarmClockRepository(IAmtHelper amtHelper, IAlarmClockManager alarmClockManager = null) {
            _amtHelper = amtHelper;
            // When no manager is injected, a default one is built with both constructor arguments
            // null.
            _alarmClockManager = alarmClockManager ?? new AlarmClockManager(null, null);
        }

        /// <summary>
        /// Asks the alarm clock manager for the requested endpoint alarm clock(s).
        /// </summary>
        public Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> GetAlarmClocks(CallerUserInfo callerInfo, string endpointId) {

            // The check is done in this non-async wrapper so a null caller throws at the call
            // itself, rather than being stored in the returned task.
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalGetAlarmClocks(callerInfo, endpointId);
        }

        /// <summary>
        /// Asks the alarm clock manager to delete the requested endpoint alarm clock.
        /// </summary>
        public Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name) {

            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalDeleteAlarmClocks(callerInfo, endpointId, name);
        }

        /// <summary>
        /// Asks the alarm clock manager to create a new endpoint alarm clock.
        /// </summary>
        public Task<EndpointOpStatus> PostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId) {

            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            return InternalPostAlarmClocks(callerInfo, amtAlarmClock, endpointId);
        }

        /// <summary>
        /// Retrieves the AlarmClock(s) of an endpoint.
        /// </summary>
        /// <param name="callerInfo">The caller information. Contains the caller's user Id and user name.</param>
        /// <param name="endpointId">The endpoint's Id.</param>
        private async Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> InternalGetAlarmClocks(CallerUserInfo callerInfo, string endpointId) {

            // The required mask has every right cleared except power operations, so only that
            // right is demanded.
            var status = await _amtHelper.CheckUserAndEndpointAsync(
                    callerInfo.userId, endpointId, new AccessRights(false) { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            // When access is refused, the status comes back with a null list, not an empty one.
            if (status != EndpointOpStatus.Success)
                return new Tuple<EndpointOpStatus, List<AmtAlarmClock>>(status, null);

            // ConfigureAwait(false) means this manager call runs outside the original request
            // context, so it must not depend on that context.
            return _alarmClockManager.GetAlarmClocks(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Deletes the AlarmClock of an endpoint.
        /// </summary>
        /// <param name="callerInfo">The caller information. Contains the caller's user Id and user name.</param>
        /// <param name="endpointId">The endpoint's Id.</param>
        /// <param name="name">The alarm clock name.</param>
        private async Task<EndpointOpStatus?> InternalDeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name) {

            var status = await _amtHelper.CheckUserAndEndpointAsync(
                    callerInfo.userId, endpointId, new AccessRights(false) { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            if (status != EndpointOpStatus.Success)
                return status;

            // The manager's result is passed through unchanged.
            return _alarmClockManager.DeleteAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, name);
        }

        /// <summary>
        /// Posts an AlarmClock to an endpoint.
        /// </summary>
        /// <param name="callerInfo">The caller information. Contains the caller's user Id and user name.</param>
        /// <param name="amtAlarmClock">The AlarmClock settings that will be assigned to the endpoint.</param>
        /// <param name="endpointId">The endpoint's Id.</param>
        private async Task<EndpointOpStatus> InternalPostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId) {

            var status = await _amtHelper.CheckUserAndEndpointAsync(
                    callerInfo.userId, endpointId, new AccessRights(false) { HasPowerOperationsAccess = true }.ToInt()).ConfigureAwait(false);

            if (status != EndpointOpStatus.Success) {
                return status;
            }

            return _alarmClockManager.PostAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, amtAlarmClock);
        }
    }
}
