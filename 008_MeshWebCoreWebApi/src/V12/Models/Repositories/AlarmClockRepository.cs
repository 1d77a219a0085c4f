/*
 * Exposes get, create and delete of a managed endpoint's alarm clocks. Each public method throws
 * ArgumentNullException at once for a null caller, then hands off to an async private method. The
 * argument error therefore surfaces at the call rather than inside the returned task. Each private
 * method first asks IAmtHelper whether the caller may perform power operations on the endpoint. It
 * returns the failing status without touching the manager, and delegates to IAlarmClockManager
 * only on Success.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;
using AmtAlarmClock = MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.AmtAlarmClock;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AlarmClockRepository: IAlarmClockRepository
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAlarmClockManager _alarmClockManager;

        /// <summary>
        /// When no manager is injected, a new AlarmClockManager built with two null arguments is
        /// used. amtHelper is stored unchecked.
        /// </summary>
        public AlarmClockRepository(IAmtHelper amtHelper, IAlarmClockManager alarmClockManager = null)
        {
            _amtHelper = amtHelper;
            _alarmClockManager = alarmClockManager ?? new AlarmClockManager(null, null);
        }

        public Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> GetAlarmClocks(CallerUserInfo callerInfo, string endpointId)
        {
            // throw if null
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            return InternalGetAlarmClocks(callerInfo, endpointId);
        }

        public Task<EndpointOpStatus?> DeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name)
        {
            // throw if null
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            return InternalDeleteAlarmClocks(callerInfo, endpointId, name);
        }

        public Task<EndpointOpStatus> PostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId)
        {
            // throw if null
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            return InternalPostAlarmClocks(callerInfo, amtAlarmClock, endpointId);
        }

        private async Task<Tuple<EndpointOpStatus, List<AmtAlarmClock>>> InternalGetAlarmClocks(CallerUserInfo callerInfo, string endpointId)
        {
            // Check user and endpoint
            EndpointOpStatus status = await _amtHelper.CheckUserAndEndpointAsync(
                                        callerInfo.userId, endpointId, (new AccessRights(false) { HasPowerOperationsAccess = true }).ToInt()
                                      ).ConfigureAwait(false);
            if (status != EndpointOpStatus.Success)
            {
                // On a failed check the status is paired with a null list, so callers must test
                // the status before using the list.
                return new Tuple<EndpointOpStatus, List<AmtAlarmClock>>(status, null);
            }

            // Handle operation
            return _alarmClockManager.GetAlarmClocks(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Returns the check's status on failure, otherwise whatever status PostAlarmClock reports.
        /// </summary>
        private async Task<EndpointOpStatus> InternalPostAlarmClocks(CallerUserInfo callerInfo, AmtAlarmClock amtAlarmClock, string endpointId)
        {
            // Check user and endpoint
            EndpointOpStatus status = await _amtHelper.CheckUserAndEndpointAsync(
                                        callerInfo.userId, endpointId, (new AccessRights(false) { HasPowerOperationsAccess = true }).ToInt()
                                      ).ConfigureAwait(false);
            if (status != EndpointOpStatus.Success)
            {
                return status;
            }

            // Handle operation
            return _alarmClockManager.PostAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, amtAlarmClock);
        }

        /// <summary>
        /// The alarm clock to remove is identified by name on the endpoint; a failed check returns
        /// its status without calling the manager.
        /// </summary>
        private async Task<EndpointOpStatus?> InternalDeleteAlarmClocks(CallerUserInfo callerInfo, string endpointId, string name)
        {
            // Check user and endpoint
            EndpointOpStatus status = await _amtHelper.CheckUserAndEndpointAsync(
                                        callerInfo.userId, endpointId, (new AccessRights(false) { HasPowerOperationsAccess = true }).ToInt()
                                      ).ConfigureAwait(false);
            if (status != EndpointOpStatus.Success)
            {
                return status;
            }

            // Handle operation
            return _alarmClockManager.DeleteAlarmClock(callerInfo.userId, callerInfo.userName, endpointId, name);
        }
    }
}
