/*
 * Exposes HTTP POST actions that ask a repository to run out-of-band power and boot commands on
 * endpoints, either on one endpoint or on a batch, and writes audit entries for accepted requests
 * and for some refusals. Every public action only picks a MeshPowerCommands value and one of three
 * single-flag AccessRights objects, then hands off to ExecuteMultipleOOBOperation or
 * ExecuteSingleOobOperation. Those helpers validate the body, resolve the caller from the request
 * principal, call the repository and turn its result into an HTTP response. Audit entries get
 * their action and label from GetEventActionData and are written by LogLocalEvent. Each entry
 * carries the start time captured when the controller was constructed.
 */
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Management;
using MeshServersCommon.code.AccessRight.Model;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// The controller carries two route prefixes, a v14 one and a latest one, and the Route values
    /// below are the paths under them.
    /// </summary>
    [RouteMultiPrefix("api/v14/endpointOOBOperations")]
    [RouteMultiPrefix("api/latest/endpointOOBOperations")]
    public class EndpointOOBOperationsController : ApiController
    {
        /// <summary>
        /// Only the batch repository call receives this validator; the single path passes the
        /// repository the caller, command, endpoint and target rights without it.
        /// </summary>
        private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
        /// <summary>
        /// Does the actual work for both paths. The batch call returns a grouped result, and the
        /// single call returns one EndpointOpStatus that the switch below maps to an HTTP response.
        /// </summary>
        private readonly IEndpointOOBOperationsRepository operationsRepository;
        /// <summary>
        /// Turns the request principal's identity into the CallerUserInfo whose tenantId, userId
        /// and userName end up in every audit entry.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Supplies the caller's URI, IP address and user agent taken from the request, and writes
        /// the entries built in LogLocalEvent.
        /// </summary>
        private readonly IEmaAuditLogger emaAuditLogger;

        /// <summary>
        /// Set in the constructor. ASP.NET Web API creates a new controller for each request, so
        /// every audit entry of one request shares this start time, including every endpoint in a
        /// batch.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// The action chooses which of these three objects to pass as the target rights. Plain
        /// power, sleep and reset commands use power-operation rights, the two BootToUsbr routes
        /// use Usbr rights, and boot to BIOS or PXE uses terminal rights.
        /// </summary>
        private readonly AccessRights _accessRightsOnlyPowerOperation;
        private readonly AccessRights _accessRightsOnlyUsbr;
        private readonly AccessRights _accessRightsOnlyTerminal;

        /// <summary>
        /// Stores the four injected services and prepares the per-request state that all actions
        /// share.
        /// </summary>
        public EndpointOOBOperationsController(IEndpointOperationsPermissionsValidator endpointOOBOperationRequestsPermissionsValidator,
            IEndpointOOBOperationsRepository endpointOOBOperationsRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            permissionsValidator = endpointOOBOperationRequestsPermissionsValidator;
            operationsRepository = endpointOOBOperationsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.emaAuditLogger = emaAuditLogger;
            // Uses UtcNow, like execEndTime later, so both times in an audit entry are on the same
            // clock without time-zone conversion.
            execStartTime = DateTime.UtcNow;

            // Each object is created with the false argument, and then the initializer sets a
            // single flag, so each one names one capability.
            _accessRightsOnlyPowerOperation = new AccessRights(false) { HasPowerOperationsAccess = true };
            _accessRightsOnlyUsbr = new AccessRights(false) { HasUsbrAccess = true };
            _accessRightsOnlyTerminal = new AccessRights(false) { HasTerminalAccess = true };
        }

        #region batch versions
        /// <summary>
        /// Every batch action has this shape. It POSTs a list of EndpointIdDTO and forwards the
        /// fixed command and the power-operation rights to ExecuteMultipleOOBOperation. Only the
        /// route and the command differ among the fourteen batch actions, and the role and scope
        /// filters are identical on every action in this controller.
        /// </summary>
        [Route("Multiple/PowerOn")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerOn(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOn, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/Sleep/Light")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultipleSleepLight(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepLight, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/Sleep/Deep")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultipleSleepDeep(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepDeep, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerCycle/OffSoft")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerCycleOffSoft(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoft, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerOff/Hard")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerOffHard(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHard, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/Hibernate")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultipleHibernate(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.Hibernate, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerOff/Soft")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerOffSoft(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoft, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerCycle/OffHard")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerCycleOffHard(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHard, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/MasterBusReset")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultipleMasterBusReset(List<EndpointIdDTO> endpoints)
        {
            // Bus resets go through the same batch path and rights as the power commands, with
            // their own audit actions.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusReset, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerOff/SoftGraceful")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerOffSoftGraceful(List<EndpointIdDTO> endpoints)
        {
            // The Graceful routes send their own enum values. Their audit entries therefore use
            // separate actions such as EndpointOOBOperation_Multiple_PowerOffSoftGraceful and do
            // not share the non-graceful ones.
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerOff/HardGraceful")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerOffHardGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/MasterBusReset/Graceful")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultipleMasterBusResetGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusResetGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerCycle/OffSoftGraceful")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerCycleOffSoftGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }

        [Route("Multiple/PowerCycle/OffHardGraceful")]
        [HttpPost]
        [ResponseType(typeof(EndpointOperationsList))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> MultiplePowerCycleOffHardGraceful(List<EndpointIdDTO> endpoints)
        {
            return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
        }
        #endregion
        #region single versions
        /// <summary>
        /// The single actions repeat the same fourteen commands as the batch set and add four boot
        /// routes at the end. Each one passes one EndpointIdDTO to ExecuteSingleOobOperation.
        /// </summary>
        [Route("Single/PowerOn")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerOn(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOn, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/Sleep/Light")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SingleSleepLight(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.SleepLight, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/Sleep/Deep")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SingleSleepDeep(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.SleepDeep, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerCycle/OffSoft")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleOffSoft(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoft, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerOff/Hard")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerOffHard(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHard, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/Hibernate")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SingleHibernate(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.Hibernate, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerOff/Soft")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerOffSoft(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoft, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerCycle/OffHard")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleOffHard(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHard, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/MasterBusReset")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SingleMasterBusReset(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusReset, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerOff/SoftGraceful")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerOffSoftGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerOff/HardGraceful")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerOffHardGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/MasterBusReset/Graceful")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SingleMasterBusResetGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusResetGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerCycle/OffSoftGraceful")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleOffSoftGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        [Route("Single/PowerCycle/OffHardGraceful")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleOffHardGraceful(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
        }

        /// <summary>
        /// The route name and the command name differ here: BootToUsbrIso sends
        /// PowerCycleToIderIsoSol. It is checked against the Usbr-only rights, not the
        /// power-operation rights.
        /// </summary>
        [Route("Single/PowerCycle/BootToUsbrIso")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrIso(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderIsoSol, endpointId, _accessRightsOnlyUsbr);
        }

        [Route("Single/PowerCycle/BootToUsbrImg")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrImg(EndpointIdDTO endpointId)
        {
            // Works like the ISO route but sends PowerCycleToIderImgSol; both routes share
            // _accessRightsOnlyUsbr.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderImgSol, endpointId, _accessRightsOnlyUsbr);
        }

        /// <summary>
        /// Boot to BIOS and boot to PXE both require the terminal flag instead of the
        /// power-operation flag.
        /// </summary>
        [Route("Single/PowerCycle/BootToBios")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleBootToBios(EndpointIdDTO endpointId)
        {
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToBios, endpointId, _accessRightsOnlyTerminal);
        }

        [Route("Single/PowerCycle/BootToPxe")]
        [HttpPost]
        [ResponseType(typeof(string))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SinglePowerCycleBootToPxe(EndpointIdDTO endpointId)
        {
            // These four boot routes exist only as single actions. As a result, every route in
            // this controller finds its own key in EventActionsDictionary, and none falls back to
            // PowerAction.
            return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToPxe, endpointId, _accessRightsOnlyTerminal);
        }
        #endregion
        /// <summary>
        /// Audit actions are looked up by a string key built as "{command} {isSingleOperation}". A
        /// bool interpolates as "True" or "False", so a single power-on reads "PowerOn True" and a
        /// batch one reads "PowerOn False". GetEventActionData builds its lookup key with the same
        /// interpolation. If the key format changes on only one side, every lookup misses and falls
        /// back to PowerAction without any error. The boot-to commands have only a "True" key. A
        /// batch call with one of them would fall back to PowerAction.
        /// </summary>
        public Dictionary<string, LogEventAction> EventActionsDictionary { get; } = new Dictionary<string, LogEventAction>
        {
            { $"{MeshPowerCommands.PowerOffSoftGraceful} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerOffSoftGraceful},
            { $"{MeshPowerCommands.PowerOffSoftGraceful} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoftGraceful},
            { $"{MeshPowerCommands.PowerCycleOffSoftGraceful} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoftGraceful},
            { $"{MeshPowerCommands.PowerCycleOffSoftGraceful} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoftGraceful},
            { $"{MeshPowerCommands.SleepDeep} {true}",  LogEventAction.EndpointOOBOperations_Single_SleepDeep},
            { $"{MeshPowerCommands.SleepDeep} {false}",   LogEventAction.EndpointOOBOperation_Multiple_SleepDeep},
            { $"{MeshPowerCommands.Hibernate} {true}",  LogEventAction.EndpointOOBOperations_Single_Hibernate},
            { $"{MeshPowerCommands.Hibernate} {false}",   LogEventAction.EndpointOOBOperation_Multiple_Hibernate},
            { $"{MeshPowerCommands.PowerOn} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerOn},
            { $"{MeshPowerCommands.PowerOn} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerOn},
            { $"{MeshPowerCommands.PowerCycleOffHard} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHard},
            { $"{MeshPowerCommands.PowerCycleOffHard} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHard},
            { $"{MeshPowerCommands.PowerOffHard} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerOffHard},
            { $"{MeshPowerCommands.PowerOffHard} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerOffHard},
            { $"{MeshPowerCommands.SleepLight} {true}",  LogEventAction.EndpointOOBOperations_Single_SleepLight},
            { $"{MeshPowerCommands.SleepLight} {false}",   LogEventAction.EndpointOOBOperation_Multiple_SleepLight},
            { $"{MeshPowerCommands.PowerCycleOffSoft} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoft},
            { $"{MeshPowerCommands.PowerCycleOffSoft} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoft},
            { $"{MeshPowerCommands.PowerOffSoft} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerOffSoft},
            { $"{MeshPowerCommands.PowerOffSoft} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoft},
            { $"{MeshPowerCommands.MasterBusReset} {true}",  LogEventAction.EndpointOOBOperations_Single_MasterBusReset},
            { $"{MeshPowerCommands.MasterBusReset} {false}",   LogEventAction.EndpointOOBOperation_Multiple_MasterBusReset},
            { $"{MeshPowerCommands.PowerOffHardGraceful} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerOffHardGraceful},
            { $"{MeshPowerCommands.PowerOffHardGraceful} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerOffHardGraceful},
            { $"{MeshPowerCommands.MasterBusResetGraceful} {true}",  LogEventAction.EndpointOOBOperations_Single_MasterBusResetGraceful},
            { $"{MeshPowerCommands.MasterBusResetGraceful} {false}",   LogEventAction.EndpointOOBOperation_Multiple_MasterBusResetGraceful},
            { $"{MeshPowerCommands.PowerCycleOffHardGraceful} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHardGraceful},
            { $"{MeshPowerCommands.PowerCycleOffHardGraceful} {false}",   LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHardGraceful},

            { $"{MeshPowerCommands.PowerCycleToIderIsoSol} {true}",  LogEventAction.EndpointOOBOperations_Single_PowerCycleToIderIsoSol},
            { $"{MeshPowerCommands.PowerCycleToIderImgSol} {true}",  LogEventAction.EndpointOobOperationsSinglePowerCycleToIderImgSol},
            { $"{MeshPowerCommands.PowerCycleToBios} {true}",  LogEventAction.EndpointOobOperationsPowerCycleToBios},
            { $"{MeshPowerCommands.PowerCycleToPxe} {true}",  LogEventAction.EndpointOobOperationsPowerCycleToPxe},
        };

        /// <summary>
        /// Rejects a null list, an empty list or an invalid model with 400, then lets the
        /// repository sort the endpoints. Answers 500 only when the repository returns null.
        /// Otherwise it returns 200 with the repository's list, whatever mix of accepted and
        /// forbidden endpoints that list holds. Audit entries are written before the response, one
        /// per accepted or forbidden endpoint.
        /// </summary>
        private async Task<IHttpActionResult> ExecuteMultipleOOBOperation(MeshPowerCommands powerCommand, List<EndpointIdDTO> endpoints,
            AccessRights targetAccessRights)
        {
            // Runs before the ModelState check, so a missing body is reported with
            // MODEL_CANNOT_BE_NULL_400 and not with a model-state message.
            if (endpoints == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            // An empty array in the body passes the null check, so it is caught here before the
            // caller is resolved or the repository is called.
            if (endpoints.Count == 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());
            }
            // Runs after the two explicit checks, so per-item validation errors are reported only
            // for a non-empty list.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }
            // Resolved only after the input has passed validation. The same object is used for the
            // repository call and for every audit entry below.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // The permissions validator and the target rights are passed in, so the repository,
            // not this method, splits the endpoints into accepted and forbidden.
            var endpointsList = await operationsRepository.ProcessOOBOEndpointsBatchRequest(Request, callerInfo, powerCommand, endpoints, permissionsValidator, targetAccessRights);
            // A null result is the only case treated as a server error here, and no audit entry is
            // written for it.
            if (endpointsList == null)
            {
                return InternalServerError();
            }

            // Audit work happens only when at least one endpoint is in Accepted or Forbidden.
            // Either collection may be null. For example, three accepted endpoints and one
            // forbidden endpoint produce four audit entries.
            if ((endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0) || (endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0))
            {
                // One end time covers the whole batch. It is taken after the repository returns,
                // so every entry of this request has the same start and end times.
                var execEndTime = DateTime.UtcNow;
                var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // False selects the "False" dictionary keys and the "Multiple" wording in
                // LogLocalEvent.
                var isSingleOperation = false;
                // Looked up once per batch, because the command and the batch flag are the same
                // for every endpoint.
                var eventAction = GetEventActionData(powerCommand, isSingleOperation);
                if (endpointsList.Accepted != null)
                {
                    // Entries are awaited one at a time in list order. An exception from the
                    // logger is not caught here, so it leaves this method before Ok is returned.
                    foreach(var epId in endpointsList.Accepted)
                    {
                        await LogLocalEvent(epId.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, isSingleOperation, true);
                    }
                }
                if (endpointsList.Forbidden != null)
                {
                    // Forbidden endpoints are logged with isAcceptedRequest set to false, which
                    // changes the event text to "Forbidden".
                    foreach (var epId in endpointsList.Forbidden)
                    {
                        await LogLocalEvent(epId.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, isSingleOperation, false);
                    }
                }
            }
            // Returns 200 even when every endpoint was forbidden; callers read each endpoint's
            // outcome from the list itself.
            return Ok(endpointsList);
        }

        /// <summary>
        /// Applies the same null and model checks as the batch path, then makes one repository call
        /// whose EndpointOpStatus chooses the response. Only Success and ServiceNotAllowed write
        /// audit entries; every other status returns without one.
        /// </summary>
        private async Task<IHttpActionResult> ExecuteSingleOobOperation(MeshPowerCommands powerCommand, EndpointIdDTO endpointId,
            AccessRights targetAccessRights)
        {
            if (endpointId == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // The 409 and 403 responses are built from the incoming Request, so they follow its
            // Accept header. The other results come from the ApiController helpers.
            using (var request = new HttpRequestMessage())
            {
                // Resolved after validation. It is used for the repository call and for the tenant
                // and user fields of any audit entry.
                var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

                // From here on only this status matters. It is read once, and every case of the
                // switch returns, so no case falls through to another.
                var status = await operationsRepository.ProcessOOBOEndpointRequest(Request, callerInfo, powerCommand, endpointId, targetAccessRights);
                // Taken before the switch, so it is the end time stored by both audited cases.
                var execEndTime = DateTime.UtcNow;
                switch (status)
                {
                    // An accepted request is audited and answered with 200 and the endpointId
                    // object that came in. For example, SinglePowerOn for endpoint id E gives
                    // ResourceName "Single OutOfBand PowerOn" and the event "Single OOB
                    // Operation's request submitted and Accepted: PowerOn. EndpointID: E".
                    case EndpointOpStatus.Success:
                        var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                        var eventAction = GetEventActionData(powerCommand, true);
                        await LogLocalEvent(endpointId.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, true, true);
                        return Ok(endpointId);
                    // Each of this status and the next four maps to 400 with its own error code,
                    // so clients can tell the causes apart by code.
                    case EndpointOpStatus.InvalidOpRequest:
                        return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());
                    case EndpointOpStatus.AmtNotPresent:
                        return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
                    case EndpointOpStatus.BadProvisioningState:
                        return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());
                    case EndpointOpStatus.NotRoutable:
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());
                    case EndpointOpStatus.OpNotSupported:
                        return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_IN_FW_400).ToString());
                    case EndpointOpStatus.FwNotReady:
                        // FwNotReady, RealmConflict and UserConsentRequired all answer 409 and
                        // differ only in their error codes.
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
                    case EndpointOpStatus.RealmConflict:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REALM_CONFLICT_409).ToString()));
                    // This is the one audited refusal. It logs with isAcceptedRequest set to
                    // false, so the entry reads "Forbidden", and then it answers 403 with
                    // POWER_OP_NOT_ALLOWED_403.
                    case EndpointOpStatus.ServiceNotAllowed:
                        var httpCallerInfo1 = emaAuditLogger.GetHttpCallerInfo(Request);
                        var eventAction1 = GetEventActionData(powerCommand, true);
                        await LogLocalEvent(endpointId.EndpointId, eventAction1.Item2, eventAction1.Item1, httpCallerInfo1, callerInfo, execEndTime, true, false);
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.POWER_OP_NOT_ALLOWED_403).ToString()));
                    case EndpointOpStatus.UserConsentRequired:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
                    // Also answers 403, but with a different code and without an audit entry,
                    // unlike ServiceNotAllowed above.
                    case EndpointOpStatus.UserWithoutAccess:
                        return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.POWER_OP_USER_FORBIDDEN_403).ToString()));
                    case EndpointOpStatus.NotFound:
                        // Answers with a bare 404 that carries no ExtendedError body.
                        return NotFound();
                    // This 400 comes from the repository's verdict, after the model has already
                    // passed validation here.
                    case EndpointOpStatus.InvalidEndpointId:
                        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                    // Any EndpointOpStatus value not listed above becomes a bare 500.
                    default:
                        return InternalServerError();
                }
            }
        }

        /// <summary>
        /// Returns the enum name as the audit label, plus the mapped audit action. For example,
        /// (Hibernate, false) gives ("Hibernate", EndpointOOBOperation_Multiple_Hibernate). A command
        /// with no entry for that pairing keeps PowerAction. Enum.GetName returns null for a value
        /// the enum does not define, and that null then shows as an empty label in the audit text.
        /// </summary>
        private Tuple<string, LogEventAction> GetEventActionData(MeshPowerCommands powerCommand, bool isSingleOperation)
        {
            // The label and the lookup key are built separately. For a defined value, Enum.GetName
            // and enum interpolation both give the member name, so PowerOn yields the label
            // "PowerOn" and the key "PowerOn True" or "PowerOn False".
            var powerCommandString = Enum.GetName(typeof(MeshPowerCommands), powerCommand);
            // This default is kept when the key is missing, so an unmapped pairing still produces
            // an audit entry and raises no error.
            var actionEvent = LogEventAction.PowerAction;
            if (EventActionsDictionary.ContainsKey($"{powerCommand} {isSingleOperation}"))
            {
                actionEvent = EventActionsDictionary[$"{powerCommand} {isSingleOperation}"];
            }

            return new Tuple<string, LogEventAction>(powerCommandString, actionEvent);
        }

        /// <summary>
        /// Builds and writes one audit entry for one endpoint. The Action already encodes single or
        /// batch through the dictionary lookup, and isSingleOperation changes only the "Single" or
        /// "Multiple" prefix in ResourceName and Event.
        /// </summary>
        private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, string actionLabel, HttpCallerInfo httpCallerInfo,
            CallerUserInfo callerInfo, DateTime execEndTime, bool isSingleOperation, bool isAcceptedRequest)
        {
            // Every field comes from the arguments or from controller fields. The start time is
            // the controller's construction time, not the moment the repository call began.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = eventAction,
                TenantId = callerInfo.tenantId,

                Uri = httpCallerInfo.Uri,

                ResourceId = endpointId,
                ResourceType = LogResourceType.ENDPOINT,
                ResourceName = $"{(isSingleOperation ? "Single" : "Multiple")} OutOfBand {actionLabel}",

                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,

                Event = $"{(isSingleOperation ? "Single" : "Multiple")} OOB Operation's request submitted and {(isAcceptedRequest ? "Accepted" : "Forbidden")}: {actionLabel}. EndpointID: {endpointId}",

                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = execEndTime
            });
        }
    }
}
