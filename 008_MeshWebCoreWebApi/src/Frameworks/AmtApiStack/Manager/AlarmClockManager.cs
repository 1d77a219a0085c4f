/*
 * Lists, adds and removes alarm clocks on a managed endpoint over WS-Management. Each public
 * method converts the hex endpoint id to bytes and has the router-and-client wrapper load
 * credentials, settings and certificates through Init. It then opens a local mini router inside a
 * using block, so the router is disposed on every return, and builds a WS-Man client on the
 * router's local port. Finally it hands that client to the alarm clock component. Adding and
 * deleting both enumerate the existing clocks first, to check the limit and names or to find the
 * clock and the current count.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Intel.Manageability.WSManagement;
using MeshServersCommon.code.MiniRouter;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public class AlarmClockManager : IAlarmClockManager
    {
        private readonly IAmtAlarmClock _amtAlarmClock;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly EmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// Either dependency may be omitted. Each missing one is replaced by a default built with
        /// its own new AmtHelper, user manager wrapper and endpoint repository, so the two defaults
        /// share no helper instance.
        /// </summary>
        public AlarmClockManager(IAmtAlarmClock amtAlarmClock = null, IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null)
        {
            _amtAlarmClock = amtAlarmClock ??
                             new AmtAlarmClock(new AmtHelper(new UserManagerWrapper(), new EndpointRepository()),
                                 new AmtAlarmClockWsManWrapper());

            _amtRouterAndClientWrapper =
                amtRouterAndClientWrapper ??
                new AmtRouterAndClientWrapper(new AmtHelper(new UserManagerWrapper(), new EndpointRepository()));
        }

        /// <summary>
        /// Returns InternalServerError with a null list when Init fails. Otherwise it returns
        /// Success together with whatever the enumeration produced.
        /// </summary>
        public Tuple<EndpointOpStatus, List<DataModels.AmtAlarmClock>> GetAlarmClocks(Guid userId, string userName, string endpointId)
        {
            // The bytes feed Init, the mini router and the WS-Man client, while the alarm clock
            // component still receives the original hex string.
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);

            // Get AMT routing key, swarm server list from Mesh Settings Entity Framework, root certificate
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
            {
                return new Tuple<EndpointOpStatus, List<DataModels.AmtAlarmClock>>(
                    EndpointOpStatus.InternalServerError, null);
            }

            // Init must have succeeded first, because the router and the client are built from the
            // routing key, server list, certificates and admin credential it stores in the
            // wrapper.
            using (IMiniRouter localMiniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                // Get a WSMan interface over TLS.
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, localMiniRouter.LocalPort);

                var alarmClocks = _amtAlarmClock.EnumerateAlarmClocks(userName, userId, endpointId, wsManClient);
                return new Tuple<EndpointOpStatus, List<DataModels.AmtAlarmClock>>(EndpointOpStatus.Success, alarmClocks);
            }
        }

        public EndpointOpStatus PostAlarmClock(Guid userId, string userName, string endpointId,
            DataModels.AmtAlarmClock amtAlarmClock)
        {
            // A null clock is rejected before any network work is started.
            if (amtAlarmClock == null)
            {
                throw new ArgumentNullException(paramName: nameof(amtAlarmClock));
            }

            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);

            // Get AMT routing key, swarm server list from Mesh Settings Entity Framework, root certificate
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
            {
                return EndpointOpStatus.InternalServerError;
            }

            using (IMiniRouter localMiniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                // Get a WSMan interface over TLS.
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, localMiniRouter.LocalPort);

                var alarmClocks = _amtAlarmClock.EnumerateAlarmClocks(userName, userId, endpointId, wsManClient);
                // A null list means enumeration failed, and it is reported as a server error
                // rather than treated as zero clocks.
                if (alarmClocks == null)
                {
                    return EndpointOpStatus.InternalServerError;
                }

                // With four clocks present the add goes on to the name check; with five or more it
                // stops here without writing anything to the device.
                if (alarmClocks.Count >= 5)
                {
                    return EndpointOpStatus.AlarmClockNumberLimitReached; // not more than 5 due to AMT chip implementation
                }

                // Names are compared with ordinal, case-sensitive string equality, so "Wake" and
                // "wake" count as different clocks.
                foreach (var alarmClock in alarmClocks)
                {
                    if (alarmClock.Name == amtAlarmClock.Name)
                    {
                        return EndpointOpStatus.DuplicateAlarmClockName;
                    }
                }

                // The new clock is written only after the count and name checks pass, using the
                // same WS-Man client and router.
                return _amtAlarmClock.SetAlarmClock(userName, userId, amtAlarmClock, endpointId, wsManClient)
                    ? EndpointOpStatus.Success
                    : EndpointOpStatus.SetAlarmClockFailed;
            }
        }

        /// <summary>
        /// Returns a nullable status: InternalServerError when Init fails, null when the
        /// enumeration fails or no clock has the requested name, and otherwise the result of the
        /// delete.
        /// </summary>
        public EndpointOpStatus? DeleteAlarmClock(Guid userId, string userName, string endpointId, string name)
        {
            var endpointIdBytes = _emaUtils.HexToByteArray(endpointId);

            // Get AMT routing key, swarm server list from Mesh Settings Entity Framework, root certificate
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
            {
                return EndpointOpStatus.InternalServerError;
            }

            using (IMiniRouter localMiniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                // Get a WSMan interface over TLS.
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, localMiniRouter.LocalPort);

                var alarmClocks = _amtAlarmClock.EnumerateAlarmClocks(userName, userId, endpointId, wsManClient);

                if (alarmClocks == null)
                {
                    return null;
                }

                // Find returns the first clock whose name matches exactly, or null when none does.
                var alarmClockToDelete = alarmClocks.Find(x => x.Name == name);

                if (alarmClockToDelete == null)
                {
                    return null;
                }

                // The current clock count is passed to the delete call along with the chosen
                // clock.
                return _amtAlarmClock.DeleteAlarmClock(userName, userId, endpointId, alarmClockToDelete,
                    alarmClocks.Count, wsManClient)
                            ? EndpointOpStatus.Success
                            : EndpointOpStatus.DeleteAlarmClockFailed;
            }
        }
    }
}
