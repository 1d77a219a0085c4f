using static MeshServersCommon.code.Globals;
using MeshInterface;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.PermissionsValidators;
using static MeshServersCommon.MeshDatabase;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Web API controller for out-of-band power commands. Every action is POST under the
    /// api/v12/endpointOOBOperations prefix, is restricted by a role filter and the
    /// EndpointManager scope filter before its body runs, and is marked Obsolete. Batch
    /// actions return an EndpointOperationsList. Single actions return the posted DTO or an error
    /// code mapped from EndpointOpStatus.
    /// </summary>
    [RouteMultiPrefix("api/v12/endpointOOBOperations")]
    public class EndpointOOBOperationsV12Controller : ApiController
    {
        /// <summary>
        /// The four collaborators are supplied through the constructor. This controller holds them
        /// and does not dispose them.
        /// </summary>
        private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
        private readonly IEndpointOOBOperationsRepository operationsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IEmaAuditLogger emaAuditLogger;

        /// <summary>
        /// Audit action lookup keyed by the command name, a space, and a bool, all built by string
        /// interpolation, so the bool part reads "True" or "False" (for example
        /// "Hibernate True"). GetEventActionData builds its lookup key the same
        /// way, so keys here must keep that exact format. The default string comparer is ordinal
        /// and case-sensitive. The collection initializer calls Add, so adding a duplicate key
        /// throws ArgumentException when the controller is constructed, and every route on this
        /// controller then fails. The three boot commands have only a "True" entry. A key with no entry falls back to
        /// LogEventAction.PowerAction in GetEventActionData. Because this is an instance
        /// property initializer, the dictionary is rebuilt for every controller instance. The
        /// getter hands out the mutable dictionary itself.
        /// </summary>
        public Dictionary<string, LogEventAction> EventActionsDictionary { get; } = new()
        {
            { $"{MeshPowerCommands.PowerOffSoftGraceful} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoftGraceful },
            { $"{MeshPowerCommands.PowerOffSoftGraceful} {false}", LogEventAction.EndpointOOBOperations_Single_PowerOffSoftGraceful },
            { $"{MeshPowerCommands.PowerCycleOffSoftGraceful} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoftGraceful },
            { $"{MeshPowerCommands.PowerCycleOffSoftGraceful} {false}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoftGraceful },
            { $"{MeshPowerCommands.SleepDeep} {true}", LogEventAction.EndpointOOBOperation_Multiple_SleepDeep },
            { $"{MeshPowerCommands.SleepDeep} {false}", LogEventAction.EndpointOOBOperations_Single_SleepDeep },
            { $"{MeshPowerCommands.Hibernate} {true}", LogEventAction.EndpointOOBOperation_Multiple_Hibernate },
            { $"{MeshPowerCommands.Hibernate} {false}", LogEventAction.EndpointOOBOperations_Single_Hibernate },
            { $"{MeshPowerCommands.PowerOn} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerOn },
            { $"{MeshPowerCommands.PowerOn} {false}", LogEventAction.EndpointOOBOperations_Single_PowerOn },
            { $"{MeshPowerCommands.PowerCycleOffHard} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHard },
            { $"{MeshPowerCommands.PowerCycleOffHard} {false}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHard },
            { $"{MeshPowerCommands.PowerOffHard} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffHard },
            { $"{MeshPowerCommands.PowerOffHard} {false}", LogEventAction.EndpointOOBOperations_Single_PowerOffHard },
            { $"{MeshPowerCommands.SleepLight} {true}", LogEventAction.EndpointOOBOperation_Multiple_SleepLight },
            { $"{MeshPowerCommands.SleepLight} {false}", LogEventAction.EndpointOOBOperations_Single_SleepLight },
            { $"{MeshPowerCommands.PowerCycleOffSoft} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoft },
            { $"{MeshPowerCommands.PowerCycleOffSoft} {false}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoft },
            { $"{MeshPowerCommands.PowerOffSoft} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoft },
            { $"{MeshPowerCommands.PowerOffSoft} {false}", LogEventAction.EndpointOOBOperations_Single_PowerOffSoft },
            { $"{MeshPowerCommands.MasterBusReset} {true}", LogEventAction.EndpointOOBOperation_Multiple_MasterBusReset },
            { $"{MeshPowerCommands.MasterBusReset} {false}", LogEventAction.EndpointOOBOperations_Single_MasterBusReset },
            { $"{MeshPowerCommands.PowerOffHardGraceful} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffHardGraceful },
            { $"{MeshPowerCommands.PowerOffHardGraceful} {false}", LogEventAction.EndpointOOBOperations_Single_PowerOffHardGraceful },
            { $"{MeshPowerCommands.MasterBusResetGraceful} {true}", LogEventAction.EndpointOOBOperation_Multiple_MasterBusResetGraceful },
            { $"{MeshPowerCommands.MasterBusResetGraceful} {false}", LogEventAction.EndpointOOBOperations_Single_MasterBusResetGraceful },
            { $"{MeshPowerCommands.PowerCycleOffHardGraceful} {true}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHardGraceful },
            { $"{MeshPowerCommands.PowerCycleOffHardGraceful} {false}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHardGraceful },
            { $"{MeshPowerCommands.PowerCycleToIderIsoSol} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleToIderIsoSol },
            { $"{MeshPowerCommands.PowerCycleToIderImgSol} {true}", LogEventAction.EndpointOobOperationsSinglePowerCycleToIderImgSol },
            { $"{MeshPowerCommands.PowerCycleToBios} {true}", LogEventAction.EndpointOobOperationsPowerCycleToBios },
        };

        /// <summary>
        /// Stores the injected services, stamps the audit start time, and builds the three
        /// single-right AccessRights objects the actions pass as target rights.
        /// </summary>
        public EndpointOOBOperationsV12Controller(IEndpointOperationsPermissionsValidator endpointOOBOperationRequestsPermissionsValidator,
            IEndpointOOBOperationsRepository endpointOOBOperationsRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            permissionsValidator = endpointOOBOperationRequestsPermissionsValidator;
            operationsRepository = endpointOOBOperationsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
            // Start of the audited execution window. It is captured here rather than in each
            // action, so it also includes the time spent in routing filters between construction
            // and the action body.
            execStartTime = DateTime.UtcNow;

            // Each object sets exactly one Has...Access flag on top of AccessRights(false). Power
            // commands ask only for power-operation access, USB redirection boots only for USBR
            // access, and boot to BIOS only for terminal access.
            _accessRightsOnlyPowerOperation = new AccessRights(false) { HasPowerOperationsAccess = true };
            _accessRightsOnlyUsbr = new AccessRights(false) { HasUsbrAccess = true };
            _accessRightsOnlyTerminal = new AccessRights(false) { HasTerminalAccess = true };
        }

        // PowerOn

        /// <summary>
        /// Performs a powerOn (Wake-up) on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        /// 
        [Route("Multiple/PowerOn"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerOn(List<EndpointIdDTO> endpoints)
        {
            // Every batch action funnels into ExecuteMultipleOOBOperation with power-operation
            // rights only. The route determines only the command that is passed.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOn, endpoints, _accessRightsOnlyPowerOperation);
        }

        // Sleep Light


        /// <summary>
        /// Performs a Sleep Light on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/Sleep/Light"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultipleSleepLight(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepLight, endpoints, _accessRightsOnlyPowerOperation);
        }


        // Sleep Deep


        /// <summary>
        /// Performs a Sleep Deep on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/Sleep/Deep"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultipleSleepDeep(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepDeep, endpoints, _accessRightsOnlyPowerOperation);
        }


        // PowerCycle OffSoft


        /// <summary>
        /// Performs a PowerCycle OffSoft on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        /// 
        [Route("Multiple/PowerCycle/OffSoft"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerCycleOffSoft(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoft, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerOff Hard


        /// <summary>
        /// Performs a PowerOff Hard on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerOff/Hard"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerOffHard(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHard, endpoints, _accessRightsOnlyPowerOperation);
        }

        // Hibernate


        /// <summary>
        /// Performs a Hibernate on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/Hibernate"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultipleHibernate(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.Hibernate, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerOff Soft


        /// <summary>
        /// Performs a PowerOff Soft on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerOff/Soft"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerOffSoft(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoft, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerCycle OffHard


        /// <summary>
        /// Performs a PowerCycle OffHard on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerCycle/OffHard"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerCycleOffHard(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHard, endpoints, _accessRightsOnlyPowerOperation);
        }

        // MasterBusReset


        /// <summary>
        /// Performs a MasterBusReset on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/MasterBusReset"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultipleMasterBusReset(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusReset, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerOff SoftGraceful


        /// <summary>
        /// Performs a PowerOff SoftGracefull on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerOff/SoftGraceful"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerOffSoftGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }


        // PowerOff HardGraceful


        /// <summary>
        /// Performs a PowerOff HardGraceful on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerOff/HardGraceful"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerOffHardGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        // MasterBusReset Graceful


        /// <summary>
        /// Performs a MasterBusReset HardGraceful on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/MasterBusReset/Graceful"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultipleMasterBusResetGraceful(List<EndpointIdDTO> endpoints)
        {
            // The Graceful route sends MasterBusResetGraceful. In
            // EventActionsDictionary that command maps to the MasterBusResetGraceful audit
            // actions.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusResetGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerCycle Off Soft Graceful


        /// <summary>
        /// Performs a PowerCycle OffSoft on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        /// 
        [Route("Multiple/PowerCycle/OffSoftGraceful"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerCycleOffSoftGraceful(List<EndpointIdDTO> endpoints)
        {
            // Sends PowerCycleOffSoftGraceful, so audit entries use the
            // PowerCycleOffSoftGraceful actions.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        // PowerCycle Off Hard Graceful


        /// <summary>
        /// Performs a PowerCycle OffHard on multiple endpoints - batch OOB operation.
        /// 
        /// Multiple endpoint requests are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// Examine EndpointOperationsList model in http response for a list of accepted and forbidden endpoints.
        /// </summary>
        /// <param name="endpoints">list of endpointIDs</param>
        /// <returns>http response with code and EndpointOperationsList model</returns>
        /// <response code="200">successfully process batch OOB operation request</response>
        /// <response code="400">EndpointID or list of endpoints null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Multiple/PowerCycle/OffHardGraceful"), HttpPost, ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> MultiplePowerCycleOffHardGraceful(List<EndpointIdDTO> endpoints)
        {
            // Sends PowerCycleOffHardGraceful, so audit entries use the
            // PowerCycleOffHardGraceful actions.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerOn (Wake-up) on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model </returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        [Route("Single/PowerOn"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerOn(EndpointIdDTO endpointId)
        {
            // Every single action funnels into ExecuteSingleOobOperation. Apart from the boot
            // routes below, all of them ask for power-operation rights only.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOn, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a Sleep Light on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/Sleep/Light"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SingleSleepLight(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.SleepLight, endpointId, _accessRightsOnlyPowerOperation);
        }


        /// <summary>
        /// Performs a Sleep Deep on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/Sleep/Deep"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SingleSleepDeep(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.SleepDeep, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerCycle OffSoft on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/OffSoft"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleOffSoft(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoft, endpointId, _accessRightsOnlyPowerOperation);
        }


        /// <summary>
        /// Performs a PowerOff Hard on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerOff/Hard"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerOffHard(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHard, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a Hibernate on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/Hibernate"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SingleHibernate(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.Hibernate, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerOff Soft on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerOff/Soft"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerOffSoft(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoft, endpointId, _accessRightsOnlyPowerOperation);
        }


        /// <summary>
        /// Performs a PowerCycle OffHard on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/OffHard"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleOffHard(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHard, endpointId, _accessRightsOnlyPowerOperation);
        }


        /// <summary>
        /// Performs a MasterBusReset on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/MasterBusReset"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SingleMasterBusReset(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusReset, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerOff SoftGraceful on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerOff/SoftGraceful"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerOffSoftGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }


        /// <summary>
        /// Performs a PowerOff HardGraceful on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerOff/HardGraceful"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerOffHardGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a MasterBusReset HardGraceful on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/MasterBusReset/Graceful"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SingleMasterBusResetGraceful(EndpointIdDTO endpointId)
        {
            // Same command as the batch Graceful route:
            // MasterBusResetGraceful.
            return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusResetGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerCycle OffSoftGraceful on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/OffSoftGraceful"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleOffSoftGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerCycle OffHardGraceful on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/OffHardGraceful"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleOffHardGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// Performs a PowerCycle BootToUsbrIso on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/BootToUsbrIso"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrIso(EndpointIdDTO endpointId)
        {
            // Boot to remote media checks USBR access, not power-operation access. This command
            // has a dictionary entry only under "True", which is the key shape this single path
            // looks up.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderIsoSol, endpointId, _accessRightsOnlyUsbr);
        }


        /// <summary>
        /// Performs a PowerCycle BootToUsbrImg on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        ///
        [Route("Single/PowerCycle/BootToUsbrImg"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrImg(EndpointIdDTO endpointId)
        {
            // Same USBR-only rights as the ISO variant.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderImgSol, endpointId, _accessRightsOnlyUsbr);
        }

        /// <summary>
        /// Performs a PowerCycle BootToBios on a single endpoint - OOB operation.
        /// 
        /// Single endpoint request is asynchronouslyly sent to the EMA Servers network.The EMA Server reachable endpoint consumes one SOH.   
        /// </summary>
        /// <param name="endpointId">Endpoint id</param>
        /// <returns>http response with code and endpointID model</returns>
        /// <response code="200">successfully process OOB operation request</response>
        /// <response code="400">EndpointID null/empty/incorrect (see error details for more info) or invalid model state /OOB digest error</response>
        /// <response code="401">request header authorization parameters incorrect</response>
        /// <response code="403">forbidden /caller API key missing or incorrect</response>
        /// <response code="500">internal server error</response>
        [Route("Single/PowerCycle/BootToBios"), HttpPost, ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> SinglePowerCycleBootToBios(EndpointIdDTO endpointId)
        {
            // Boot to BIOS checks terminal access rather than power-operation access. Only a
            // single-endpoint route exists for it.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToBios, endpointId, _accessRightsOnlyTerminal);
        }

        /// <summary>
        /// MultipleOOBOperation batch request to the EmaServers network.
        /// OOB operation are asynchronouslyly sent to the EMA Servers network.Each EMA Server reachable endpoint consumes one SOH.
        /// </summary>
        /// <param name="powerCommand">OOB power command</param>
        /// <param name="endpoints">Endpoint list</param>
        /// <returns></returns>
        private async Task<IHttpActionResult> ExecuteMultipleOOBOperation(MeshPowerCommands powerCommand,
            List<EndpointIdDTO> endpoints, AccessRights targetAccessRights)
        {
            // A missing or unparseable body arrives as null. It is checked before ModelState so
            // the caller gets the specific "model cannot be null" code.
            if (endpoints == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // An empty list is refused with 400 before any caller lookup or repository call, so it
            // never reaches the repository and never produces audit entries.
            if (endpoints.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }

            // Checked after the null and empty tests, so those two cases report their own error
            // codes instead of the generic model-state message.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // The caller identity is read only after the body has passed validation, so rejected
            // bodies never touch the caller lookup.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The batch call receives the permissions validator and the incoming Request. The
            // repository returns the split into accepted and forbidden endpoints, which is then
            // audited below.
            EndpointOperationsList endpointsList = await operationsRepository.ProcessOOBOEndpointsBatchRequest(Request,
                callerInfo, powerCommand, endpoints, permissionsValidator, targetAccessRights);

            // A null result from the repository carries no reason, so it is reported as a bare 500
            // with no audit entry.
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            // Audit records are written only when at least one endpoint was accepted or forbidden.
            // Count() is the LINQ extension, so Accepted and Forbidden need only be enumerable. If
            // both are null or empty, nothing is logged and the list is still returned with 200.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0)
                    || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                // One end time is shared by every audit entry in the batch. Example: 3 accepted
                // and 2 forbidden endpoints give 5 entries, all with the same start and end times.
                DateTime execEndTime = DateTime.UtcNow;
                HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // False selects the "False" half of the EventActionsDictionary key and the
                // "Multiple" wording in the audit text.
                bool isSingleOperation = false;

                // The audit action and label depend only on the command and the batch flag, so
                // they are looked up once per batch, not once per endpoint.
                Tuple<string, LogEventAction> eventActionData = GetEventActionData(powerCommand, isSingleOperation);

                if (endpointsList.Accepted != null)
                {
                    foreach (var endpointId in endpointsList.Accepted)
                    {
                        // Entries are awaited one at a time, so they are written in list order. A
                        // batch of N endpoints costs N sequential audit calls before the response
                        // is sent. If a write throws, the exception leaves the action after the
                        // repository has already processed the batch, and the remaining entries
                        // are not written.
                        await LogLocalEvent(endpointId.EndpointId, eventActionData.Item2, eventActionData.Item1
                            , httpCallerInfo, callerInfo, execEndTime, isSingleOperation, true);
                    }
                }

                if (endpointsList.Forbidden != null)
                {
                    foreach (var endpointId in endpointsList.Forbidden)
                    {
                        await LogLocalEvent(endpointId.EndpointId, eventActionData.Item2, eventActionData.Item1
                            , httpCallerInfo, callerInfo, execEndTime, isSingleOperation, false);
                    }
                }
            }

            // A 200 is returned even when every endpoint ended up in Forbidden. The caller has to
            // read Accepted and Forbidden to learn the per-endpoint outcome.
            return Ok(endpointsList);
        }

        private async Task<IHttpActionResult> ExecuteSingleOobOperation(MeshPowerCommands powerCommand,
            EndpointIdDTO endpointId, AccessRights targetAccessRights)
        {
            // The single path has no empty-list case. A null DTO is the only shape check before
            // ModelState.
            if (endpointId == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Runs after the null check, so a missing body reports MODEL_CANNOT_BE_NULL rather
            // than the model-state text.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // The 409 and 403 error responses below are built from the incoming Request, so they
            // follow its Accept header.
            using (HttpRequestMessage request = new())
            {


                // Resolved inside the using block, after validation. It is needed both for the
                // repository call and for the tenant and caller fields of any audit entry.
                CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // Unlike the batch call, no permissions validator is passed here. The incoming
                // Request is passed, not the local request object.
                EndpointOpStatus result = await operationsRepository.ProcessOOBOEndpointRequest(Request,
                    callerInfo, powerCommand, endpointId, targetAccessRights);
                // End time is taken right after the repository returns and before any audit write.
                // The recorded window therefore covers only the operation itself, not the logging.
                DateTime execEndTime = DateTime.UtcNow;

                switch (result)
                {
                    // Success is audited as accepted, with isSingleOperation true, so the
                    // dictionary key ends in "True" and the text says "Single".
                    case Success:
                        {
                            // Caller HTTP details are fetched only on the two paths that write an
                            // audit entry.
                            HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                            Tuple<string, LogEventAction> eventActionData = GetEventActionData(powerCommand, true);
                            await LogLocalEvent(endpointId.EndpointId, eventActionData.Item2, eventActionData.Item1
                                , httpCallerInfo, callerInfo, execEndTime, true, true);
                            // Echoes back the same DTO the caller posted.
                            return Ok(endpointId);
                        }
                    // InvalidOpRequest, AmtNotPresent, BadProvisioningState, NotRoutable,
                    // OpNotSupported and InvalidEndpointId all map to 400, each with its own error
                    // code and no audit entry.
                    case InvalidOpRequest:
                        return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                    case AmtNotPresent:
                        return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                    case BadProvisioningState:
                        return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                    case NotRoutable:
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                    case OpNotSupported:
                        return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_IN_FW_400).ToString());
                    // FwNotReady, RealmConflict and UserConsentRequired map to 409 Conflict, with no
                    // audit entry.
                    case FwNotReady:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                    case RealmConflict:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                ExtendedError.Create(ErrorCode.REALM_CONFLICT_409).ToString()));
                    // ServiceNotAllowed is the only failure status that writes an audit record,
                    // marked as not accepted. The record is written before the 403 response is
                    // built. UserWithoutAccess also returns 403 but leaves no audit entry.
                    case ServiceNotAllowed:
                        {
                            HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                            Tuple<string, LogEventAction> eventActionData = GetEventActionData(powerCommand, true);
                            await LogLocalEvent(endpointId.EndpointId, eventActionData.Item2, eventActionData.Item1
                                , httpCallerInfo, callerInfo, execEndTime, true, false);
                            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden,
                                ExtendedError.Create(ErrorCode.POWER_OP_NOT_ALLOWED_403).ToString()));
                        }
                    case UserConsentRequired:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                                ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                    // Returned without an audit record, unlike ServiceNotAllowed.
                    case UserWithoutAccess:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden,
                                ExtendedError.Create(ErrorCode.POWER_OP_USER_FORBIDDEN_403).ToString()));
                    // NotFound must be qualified here. Inside ApiController the name NotFound
                    // binds to the inherited NotFound() method, which takes precedence over the
                    // member brought in by "using static EndpointOpStatus". Without the prefix the
                    // case label would not resolve to the enum member.
                    case EndpointOpStatus.NotFound:
                        return NotFound();
                    case InvalidEndpointId:
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                    // Any status not listed above, including members added to EndpointOpStatus
                    // later, becomes a bare 500 with no audit entry. A new status needs its own
                    // case to get a specific code.
                    default:
                        return InternalServerError();
                }
            }
        }

        private Tuple<string, LogEventAction> GetEventActionData(MeshPowerCommands powerCommand, bool isSingleOperation)
        {
            // Enum.GetName gives the member name, for example "Hibernate", which
            // becomes the label in audit text. For a value with no named member it returns null,
            // and the label then prints as empty.
            string actionLabel = Enum.GetName(typeof(MeshPowerCommands), powerCommand);
            // Fallback used whenever the key is absent. For example, the boot commands have no
            // "False" key, so a batch lookup for them gets this value.
            LogEventAction eventAction = LogEventAction.PowerAction;
            // Example: a single Hibernate request looks up "Hibernate True", and
            // a batch request looks up "Hibernate False". Both the dictionary and
            // this lookup interpolate the enum (giving its member name) and the bool (giving
            // "True"/"False"), so they stay in step only while both use the same "{command}
            // {bool}" shape.
            if (EventActionsDictionary.ContainsKey($"{powerCommand} {isSingleOperation}"))
            {
                eventAction = EventActionsDictionary[$"{powerCommand} {isSingleOperation}"];
            }

            // Item1 is the label used in the audit text, and Item2 is the audit action.
            return new Tuple<string, LogEventAction>(actionLabel, eventAction);
        }

        private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, string actionLabel,
            HttpCallerInfo httpCallerInfo, CallerUserInfo callerInfo, DateTime execEndTime, bool isSingleOperation, bool isAcceptedRequest)
        {
            // Only this word changes between single and batch audit text. The bool that produces
            // it is the same flag used for the dictionary key.
            string opType = isSingleOperation ? "Single" : "Multiple";

            // Example for a forbidden batch entry on endpoint "ep-1" with Hibernate: ResourceName
            // is "Multiple OutOfBand Hibernate". Event is "Multiple OOB
            // Operation's request submitted and Forbidden: Hibernate. EndpointID:
            // ep-1". TenantId and caller fields come from callerInfo; Uri, IP address and user
            // agent come from httpCallerInfo.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = eventAction,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,

                ResourceId = endpointId,
                ResourceType = LogResourceType.ENDPOINT,
                ResourceName = $"{opType} OutOfBand {actionLabel}",

                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"{opType} OOB Operation's request submitted and {(isAcceptedRequest ? "Accepted" : "Forbidden")}: {actionLabel}. EndpointID: {endpointId}",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = execEndTime
            });
        }

        /// <summary>
        /// Set once in the constructor and reused as ExecutionStartTimeUtc for every audit entry
        /// this instance writes. In a batch, all entries therefore share one start time, which is
        /// the moment the controller was built, not the moment each endpoint was processed.
        /// </summary>
        private readonly DateTime execStartTime;
        private readonly AccessRights _accessRightsOnlyPowerOperation;
        private readonly AccessRights _accessRightsOnlyUsbr;
        private readonly AccessRights _accessRightsOnlyTerminal;
    }
}
