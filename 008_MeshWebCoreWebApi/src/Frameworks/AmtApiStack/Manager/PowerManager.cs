/*
 * Drives power control of a managed endpoint and reads back its power state. Both public methods
 * follow the same sequence: Init the router-and-client wrapper for the user and endpoint bytes,
 * open a mini router in a using block, and build a WS-Management client bound to the router's
 * local port. All endpoint work goes through that client before the router is disposed.
 * ChangePowerState sends four boot-redirect commands through a consent check, a boot-settings
 * write and a power cycle, and hands every other command straight to the power action.
 * GetAmtPowerState maps the state the endpoint reports onto the agent's power state values.
 */
using System;
using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.MiniRouter;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public class PowerManager : IPowerManager
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAmtPowerAction _amtPowerAction;
        private readonly IAmtRouterAndClientWrapper _amtRouterAndClientWrapper;
        private readonly IAmtUserConsent _amtUserConsent;
        private readonly IAmtPowerState _amtPowerState;
        private readonly IEmaUtils _emaUtils;

        /// <summary>
        /// Each dependency is optional, and a null argument is replaced by a default instance, so
        /// tests can pass substitutes while production code passes nothing. _amtHelper is resolved
        /// first because the default power action and router wrapper are built from it, so an
        /// injected helper is shared by them as well.
        /// </summary>
        public PowerManager(
            IAmtHelper amtHelper = null, 
            IAmtPowerAction amtPowerAction = null, 
            IAmtUserConsent amtUserConsent = null, 
            IAmtRouterAndClientWrapper amtRouterAndClientWrapper = null, 
            IAmtPowerState amtPowerState = null,
            IEmaUtils emaUtils = null)
        {
            _amtHelper = amtHelper ?? new AmtHelper(new UserManagerWrapper(), new EndpointRepository());
            _amtPowerAction = amtPowerAction ?? new AmtPowerAction(new AmtPowerActionWsManWrapper(), _amtHelper);
            _amtRouterAndClientWrapper = amtRouterAndClientWrapper ?? new AmtRouterAndClientWrapper(_amtHelper);
            _amtUserConsent = amtUserConsent ?? new AmtUserConsent(new AmtUserConsentWsManWrapper());
            _amtPowerState = amtPowerState ?? new AmtPowerState(new PowerStateWsManWrapper());
            _emaUtils = emaUtils ?? new EmaUtils();
        }

        /// <summary>
        /// The command alone decides the path, and amtPowerState is used only on the direct path.
        /// The string and byte forms of the endpoint id are both taken as given and are not checked
        /// against each other here.
        /// </summary>
        public AmtPowerStatesResultCode ChangePowerState(CallerUserInfo callerInfo, string endpointId, byte[] endpointIdBytes, MeshPowerCommands command, AmtPowerStates amtPowerState)
        {
            if (callerInfo == null)
                throw new ArgumentNullException(nameof(callerInfo));

            // A failed Init returns AMT_NOT_PRESENT before any router is started, so nothing needs
            // to be disposed.
            if (_amtRouterAndClientWrapper.Init(callerInfo.userId, endpointIdBytes) == false)
                return AmtPowerStatesResultCode.AMT_NOT_PRESENT;

            // The using block disposes the mini router on every exit, including the early return
            // from the boot branch and any exception raised by the WS-Management calls.
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(callerInfo.userName, callerInfo.userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                // Only these four commands go through consent and boot settings. For example,
                // PowerCycleToBios goes to BootToUsbrOrBios, while any other command value goes to
                // PerformAction together with amtPowerState.
                if (command == MeshPowerCommands.PowerCycleToIderImgSol || command == MeshPowerCommands.PowerCycleToIderIsoSol || command == MeshPowerCommands.PowerCycleToBios || command == MeshPowerCommands.PowerCycleToPxe)
                    return BootToUsbrOrBios(callerInfo, endpointId, command, wsManClient);
                return _amtPowerAction.PerformAction(callerInfo.userName, callerInfo.userId, endpointId, amtPowerState, wsManClient);
            }
        }

        /// <summary>
        /// The steps run in a fixed order and stop at the first failure: read the consent state,
        /// refuse when all-consent is required, write the boot settings, then power cycle. No power
        /// cycle is sent unless the consent check and the settings write both succeed. A null
        /// consent state and a failed settings write both log and return INTERNAL_SERVER_ERROR,
        /// while required consent returns USER_CONSENT_REQUIRED without logging.
        /// </summary>
        private AmtPowerStatesResultCode BootToUsbrOrBios(CallerUserInfo callerInfo, string endpointId, MeshPowerCommands command, IWSManClient wsManClient)
        {
            var userConsentState = _amtUserConsent.GetUserConsentState(endpointId, callerInfo, wsManClient);
            if (userConsentState == null)
            {
                _amtHelper.LogError(callerInfo.userId, $"Failed to get user consent settings for boot to USB-R on Endpoint {endpointId}.");
                return AmtPowerStatesResultCode.INTERNAL_SERVER_ERROR;
            }
            if (_amtUserConsent.IsUserConsentAllRequired(userConsentState))
                return AmtPowerStatesResultCode.USER_CONSENT_REQUIRED;
            if (!_amtPowerAction.SetBootToUsbrBootToBiosOrBootToPxeSettings(callerInfo.userName, callerInfo.userId, endpointId, command, wsManClient))
            {
                _amtHelper.LogError(callerInfo.userId, $"Boot to USB-R setting failed to be set on Endpoint {endpointId}.");
                return AmtPowerStatesResultCode.INTERNAL_SERVER_ERROR;
            }
            return _amtPowerAction.PerformPowerCycle(callerInfo.userName, callerInfo.userId, endpointId, command, wsManClient);
        }

        /// <summary>
        /// Returns an AgentPowerStates value as an int. An endpoint that fails Init yields Unknown instead
        /// of an exception.
        /// </summary>
        public int GetAmtPowerState(string endpointId, Guid userId, string userName)
        {
            // The hex string is converted to bytes here, whereas ChangePowerState receives both
            // forms from its caller.
            byte[] endpointIdBytes = _emaUtils.HexToByteArray(endpointId);
            if (!_amtRouterAndClientWrapper.Init(userId, endpointIdBytes))
                return (int)AgentPowerStates.Unknown;
            using (var miniRouter = _amtRouterAndClientWrapper.StartMiniRouter(userName, userId, endpointIdBytes))
            {
                var wsManClient = _amtRouterAndClientWrapper.GetDotNetWsManClient(endpointIdBytes, miniRouter.LocalPort);
                // The raw state is read through the client while the mini router is still open,
                // and only then reduced to an int.
                var powerState = _amtPowerState.GetAmtPowerState(wsManClient);
                return ParseAmtPowerStatesToAgentPowerState(powerState);
            }
        }

        /// <summary>
        /// The four power-cycle states count as PowerCycle. MasterBusReset and the off states count as
        /// PowerOff. Unknown (no communication) and any unlisted value become Unknown.
        /// </summary>
        private static int ParseAmtPowerStatesToAgentPowerState(AmtPowerStates powerState)
        {
            // Example: SleepDeep maps to Sleep, and PowerCycleOffHardGraceful maps to PowerCycle.
            // The explicit Unknown case and the default return the same value, so an
            // AmtPowerStates member with no case here is reported as Unknown.
            switch (powerState)
            {
                case AmtPowerStates.PowerOn:
                    return (int)AgentPowerStates.PowerOn;
                case AmtPowerStates.SleepLight:
                case AmtPowerStates.SleepDeep:
                    return (int)AgentPowerStates.Sleep;
                case AmtPowerStates.PowerCycleOffSoft:
                case AmtPowerStates.PowerCycleOffHard:
                case AmtPowerStates.PowerCycleOffSoftGraceful:
                case AmtPowerStates.PowerCycleOffHardGraceful:
                    return (int)AgentPowerStates.PowerCycle;
                case AmtPowerStates.Hibernate:
                    return (int)AgentPowerStates.Hibernate;
                case AmtPowerStates.MasterBusReset:
                case AmtPowerStates.PowerOffHard:
                case AmtPowerStates.PowerOffSoft:
                case AmtPowerStates.PowerOffSoftGraceful:
                case AmtPowerStates.PowerOffHardGraceful:
                case AmtPowerStates.MasterBusResetGraceful:
                    return (int)AgentPowerStates.PowerOff;
                case AmtPowerStates.Unknown:
                    return (int)AgentPowerStates.Unknown;
                default:
                    return (int)AgentPowerStates.Unknown;
            }
        }
    }
}
