/*
 * Exposes HTTP POST actions that send out-of-band power commands to managed endpoints, either to a
 * list of endpoints or to a single one. Each action picks a MeshPowerCommands value and an
 * AccessRights object with one access flag set, then hands both to one of two shared helpers. The
 * multiple helper validates the list, lets the repository process the batch with the permissions
 * validator, and writes one audit entry per accepted or forbidden endpoint. The single helper gets
 * one status from the repository and maps it to an HTTP result, auditing only the success and
 * service-not-allowed cases. Audit entries take their action from EventActionsDictionary through
 * GetEventActionData, and LogLocalEvent writes them using the start time captured at construction.
 */
using MeshInterface;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.V13.PermissionsValidators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Controllers
{
  [RouteMultiPrefix("api/v13/endpointOOBOperations")]
  public class EndpointOOBOperationsV13Controller : ApiController
  {
    /// <summary>
    /// Passed only to the batch repository call. The single-endpoint repository call does not
    /// receive it.
    /// </summary>
    private readonly IEndpointOperationsPermissionsValidator permissionsValidator;
    /// <summary>
    /// Does the work for both paths: ProcessOOBOEndpointsBatchRequest handles lists and
    /// ProcessOOBOEndpointRequest handles one endpoint. Both receive the incoming Request, the
    /// caller info, the command and the target access rights.
    /// </summary>
    private readonly IEndpointOOBOperationsRepository operationsRepository;
    /// <summary>
    /// Turns the request principal's identity into the CallerUserInfo whose tenantId, userId and
    /// userName fill every audit entry and which is also passed to the repository.
    /// </summary>
    private readonly ICallerInfoHelper callerInfoHelper;
    /// <summary>
    /// Supplies the HTTP caller info (URI, IP address, user agent) and writes the audit entries. It
    /// is only used after the repository has answered.
    /// </summary>
    private readonly IEmaAuditLogger emaAuditLogger;
    /// <summary>
    /// Set once in the constructor and used as ExecutionStartTimeUtc for every audit entry this
    /// instance writes. The logged span therefore runs from controller construction to the moment
    /// the repository returned, not to the audit write.
    /// </summary>
    private readonly DateTime execStartTime;
    /// <summary>
    /// Handed to every power route except the two USBR boot routes and the BIOS boot route. Its
    /// initializer sets only HasPowerOperationsAccess.
    /// </summary>
    private readonly AccessRights _accessRightsOnlyPowerOperation;
    /// <summary>
    /// Used only by the single boot-to-USBR ISO and IMG routes, in place of the power-operation
    /// right.
    /// </summary>
    private readonly AccessRights _accessRightsOnlyUsbr;
    /// <summary>
    /// Used only by the single boot-to-BIOS route.
    /// </summary>
    private readonly AccessRights _accessRightsOnlyTerminal;
    /// <summary>
    /// Maps a key to the audit action. The key is the command's enum name, a space, and a bool,
    /// interpolated exactly as GetEventActionData builds its lookup, for example "PowerOn True".
    /// Both sides must keep the same format or every lookup falls back to PowerAction. A
    /// duplicate key throws from the collection initializer when the controller is constructed,
    /// which fails every route on this controller.
    /// </summary>
    public Dictionary<string, LogEventAction> EventActionsDictionary { get; } = new Dictionary<string, LogEventAction>
    {
        //power on
        {$"{MeshPowerCommands.PowerOn} {true}", LogEventAction.EndpointOOBOperations_Single_PowerOn},
        {$"{MeshPowerCommands.PowerOn} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerOn},

        //power sleep
        {$"{MeshPowerCommands.SleepLight} {true}", LogEventAction.EndpointOOBOperations_Single_SleepLight},
        {$"{MeshPowerCommands.SleepLight} {false}", LogEventAction.EndpointOOBOperation_Multiple_SleepLight},

        //power hibernate
        {$"{MeshPowerCommands.SleepDeep} {true}", LogEventAction.EndpointOOBOperations_Single_SleepDeep},
        {$"{MeshPowerCommands.SleepDeep} {false}", LogEventAction.EndpointOOBOperation_Multiple_SleepDeep},

        //power down
        {$"{MeshPowerCommands.Hibernate} {true}", LogEventAction.EndpointOOBOperations_Single_Hibernate},
        {$"{MeshPowerCommands.Hibernate} {false}", LogEventAction.EndpointOOBOperation_Multiple_Hibernate},

        //power cycle off soft
        {$"{MeshPowerCommands.PowerCycleOffSoft} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoft},
        {$"{MeshPowerCommands.PowerCycleOffSoft} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoft},

        //power cycle off hard
        {$"{MeshPowerCommands.PowerCycleOffHard} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHard},
        {$"{MeshPowerCommands.PowerCycleOffHard} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHard },

        //power master bus reset
        {$"{MeshPowerCommands.MasterBusReset} {true}", LogEventAction.EndpointOOBOperations_Single_MasterBusReset},
        {$"{MeshPowerCommands.MasterBusReset} {false}", LogEventAction.EndpointOOBOperation_Multiple_MasterBusReset},

        //power off soft
        {$"{MeshPowerCommands.PowerOffSoft} {true}", LogEventAction.EndpointOOBOperations_Single_PowerOffSoft},
        {$"{MeshPowerCommands.PowerOffSoft} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoft},

        //power off hard
        {$"{MeshPowerCommands.PowerOffHard} {true}", LogEventAction.EndpointOOBOperations_Single_PowerOffHard},
        {$"{MeshPowerCommands.PowerOffHard} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffHard },

        //power off soft graceful
        {$"{MeshPowerCommands.PowerOffSoftGraceful} {true}", LogEventAction.EndpointOOBOperations_Single_PowerOffSoftGraceful},
        {$"{MeshPowerCommands.PowerOffSoftGraceful} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffSoftGraceful},

        //power off hard graceful
        {$"{MeshPowerCommands.PowerOffHardGraceful} {true}", LogEventAction.EndpointOOBOperations_Single_PowerOffHardGraceful},
        {$"{MeshPowerCommands.PowerOffHardGraceful} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerOffHardGraceful},

        //power cycle off soft graceful
        {$"{MeshPowerCommands.PowerCycleOffSoftGraceful} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffSoftGraceful},
        {$"{MeshPowerCommands.PowerCycleOffSoftGraceful} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffSoftGraceful},

        //power cycle off hard graceful
        {$"{MeshPowerCommands.PowerCycleOffHardGraceful} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleOffHardGraceful},
        {$"{MeshPowerCommands.PowerCycleOffHardGraceful} {false}", LogEventAction.EndpointOOBOperation_Multiple_PowerCycleOffHardGraceful},

        //power master bus reset graceful
        {$"{MeshPowerCommands.MasterBusResetGraceful} {true}", LogEventAction.EndpointOOBOperations_Single_MasterBusResetGraceful},
        {$"{MeshPowerCommands.MasterBusResetGraceful} {false}", LogEventAction.EndpointOOBOperation_Multiple_MasterBusResetGraceful},

        //boot to usbr iso
        {$"{MeshPowerCommands.PowerCycleToIderIsoSol} {true}", LogEventAction.EndpointOOBOperations_Single_PowerCycleToIderIsoSol},

        //boot to usbr img
        {$"{MeshPowerCommands.PowerCycleToIderImgSol} {true}", LogEventAction.EndpointOobOperationsSinglePowerCycleToIderImgSol},

        //power cycle boot to bios
        {$"{MeshPowerCommands.PowerCycleToBios} {true}", LogEventAction.EndpointOobOperationsPowerCycleToBios},

        //other or undefined
        {$"{MeshPowerCommands.PowerCycleToPxe} {true}", LogEventAction.PowerAction}
    };

    /// <summary>
    /// All four dependencies arrive through the constructor, so whatever creates the controller
    /// must be able to supply each interface. The EventActionsDictionary initializer runs before
    /// this body, so a duplicate key fails before any field here is assigned.
    /// </summary>
    public EndpointOOBOperationsV13Controller(
      IEndpointOperationsPermissionsValidator endpointOOBOperationRequestsPermissionsValidator,
      IEndpointOOBOperationsRepository endpointOOBOperationsRepository,
      ICallerInfoHelper callerInfoHelper,
      IEmaAuditLogger emaAuditLogger)
    {
      permissionsValidator = endpointOOBOperationRequestsPermissionsValidator;
      operationsRepository = endpointOOBOperationsRepository;
      this.callerInfoHelper = callerInfoHelper;
      this.emaAuditLogger = emaAuditLogger;
      // UtcNow keeps this start time on the same clock as the execEndTime values the helpers take,
      // so the audit start and end times are comparable.
      execStartTime = DateTime.UtcNow;
      // Each object is built with the argument false and then has a single access flag set in its
      // initializer. A route chooses which one of the three to pass along with its command, and
      // that object goes unchanged to the repository.
      _accessRightsOnlyPowerOperation = new AccessRights(false) { HasPowerOperationsAccess = true };
      _accessRightsOnlyUsbr = new AccessRights(false) { HasUsbrAccess = true };
      _accessRightsOnlyTerminal = new AccessRights(false) { HasTerminalAccess = true };

    }

    #region MULTIPLE
    /// <summary>
    /// Multiple routes take a list of endpoint ids in the body. They return 200 with an
    /// EndpointOperationsList even when some or all endpoints were forbidden. The helper itself
    /// returns an error result only for a null or empty list, an invalid model state or a null
    /// repository result. Every action in this controller carries the same three roles and the same
    /// scope filter.
    /// </summary>
    [Route("Multiple/PowerOn")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerOn(List<EndpointIdDTO> endpoints)
    {
      // Audited under the key "PowerOn False", which maps to
      // EndpointOOBOperation_Multiple_PowerOn.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOn, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/Sleep/Light")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultipleSleepLight(List<EndpointIdDTO> endpoints)
    {
      // The route segment Sleep/Light selects SleepLight, audited through "SleepLight False".
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepLight, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/Sleep/Deep")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultipleSleepDeep(List<EndpointIdDTO> endpoints)
    {
      // The route segment Sleep/Deep selects SleepDeep, audited through "SleepDeep False".
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.SleepDeep, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerCycle/OffSoft")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerCycleOffSoft(List<EndpointIdDTO> endpoints)
    {
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoft, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerOff/Hard")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerOffHard(List<EndpointIdDTO> endpoints)
    {
      // Hard power-off is audited as EndpointOOBOperation_Multiple_PowerOffHard through the key
      // "PowerOffHard False".
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHard, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/Hibernate")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultipleHibernate(List<EndpointIdDTO> endpoints)
    {
      // Hibernate is a separate command from SleepDeep, with its own True/False pair in the
      // dictionary.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.Hibernate, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerOff/Soft")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerOffSoft(List<EndpointIdDTO> endpoints)
    {
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoft, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerCycle/OffHard")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerCycleOffHard(List<EndpointIdDTO> endpoints)
    {
      // Audited through "PowerCycleOffHard False" as
      // EndpointOOBOperation_Multiple_PowerCycleOffHard.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHard, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/MasterBusReset")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultipleMasterBusReset(List<EndpointIdDTO> endpoints)
    {
      // The plain and the graceful bus resets are distinct MeshPowerCommands members with their
      // own dictionary keys, so each one is audited under its own action.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusReset, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerOff/SoftGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerOffSoftGraceful(List<EndpointIdDTO> endpoints)
    {
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerOff/HardGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerOffHardGraceful(List<EndpointIdDTO> endpoints)
    {
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/MasterBusReset/Graceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultipleMasterBusResetGraceful(List<EndpointIdDTO> endpoints)
    {
      // Audited through "MasterBusResetGraceful False" as
      // EndpointOOBOperation_Multiple_MasterBusResetGraceful.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.MasterBusResetGraceful, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerCycle/OffSoftGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerCycleOffSoftGraceful(List<EndpointIdDTO> endpoints)
    {
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpoints, _accessRightsOnlyPowerOperation);
    }

    [Route("Multiple/PowerCycle/OffHardGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(EndpointOperationsList))]
    public async Task<IHttpActionResult> MultiplePowerCycleOffHardGraceful(List<EndpointIdDTO> endpoints)
    {
      // The multiple region has no boot-to-USBR or boot-to-BIOS route, and the dictionary holds
      // only the True key for those commands. A multiple route added for them would audit under
      // PowerAction until a matching False key is added.
      return await ExecuteMultipleOOBOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpoints, _accessRightsOnlyPowerOperation);
    }
    #endregion

    #region SINGLE
    /// <summary>
    /// Single routes take one endpoint id in the body and, on success, return 200 with that same
    /// EndpointIdDTO. Every other outcome becomes the error chosen by the status switch in
    /// ExecuteSingleOobOperation.
    /// </summary>
    [Route("Single/PowerOn")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerOn(EndpointIdDTO endpointId)
    {
      // "PowerOn True" maps to EndpointOOBOperations_Single_PowerOn.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOn, endpointId, _accessRightsOnlyPowerOperation);
    }


    [Route("Single/Sleep/Light")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SingleSleepLight(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.SleepLight, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/Sleep/Deep")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SingleSleepDeep(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.SleepDeep, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerCycle/OffSoft")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleOffSoft(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoft, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerOff/Hard")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerOffHard(EndpointIdDTO endpointId)
    {
      // Same command as the Multiple PowerOff/Hard route. Only the bool in the key differs, which
      // gives EndpointOOBOperations_Single_PowerOffHard.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHard, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/Hibernate")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SingleHibernate(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.Hibernate, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerOff/Soft")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerOffSoft(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoft, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerCycle/OffHard")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleOffHard(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHard, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/MasterBusReset")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SingleMasterBusReset(EndpointIdDTO endpointId)
    {
      // Audited through "MasterBusReset True" as EndpointOOBOperations_Single_MasterBusReset.
      return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusReset, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerOff/SoftGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerOffSoftGraceful(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerOff/HardGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerOffHardGraceful(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/MasterBusReset/Graceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SingleMasterBusResetGraceful(EndpointIdDTO endpointId)
    {
      // Audited through "MasterBusResetGraceful True" as
      // EndpointOOBOperations_Single_MasterBusResetGraceful.
      return await ExecuteSingleOobOperation(MeshPowerCommands.MasterBusResetGraceful, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerCycle/OffSoftGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleOffSoftGraceful(EndpointIdDTO endpointId)
    {
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffSoftGraceful, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerCycle/OffHardGraceful")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleOffHardGraceful(EndpointIdDTO endpointId)
    {
      // Audited through "PowerCycleOffHardGraceful True" as
      // EndpointOOBOperations_Single_PowerCycleOffHardGraceful.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleOffHardGraceful, endpointId, _accessRightsOnlyPowerOperation);
    }

    [Route("Single/PowerCycle/BootToUsbrIso")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrIso(EndpointIdDTO endpointId)
    {
      // Passes the USBR right instead of the power-operation right. Audited as
      // EndpointOOBOperations_Single_PowerCycleToIderIsoSol.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderIsoSol, endpointId, _accessRightsOnlyUsbr);
    }

    [Route("Single/PowerCycle/BootToUsbrImg")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleBootToUsbrImg(EndpointIdDTO endpointId)
    {
      // Also passes the USBR right. Its key "PowerCycleToIderImgSol True" maps to
      // EndpointOobOperationsSinglePowerCycleToIderImgSol.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToIderImgSol, endpointId, _accessRightsOnlyUsbr);
    }

    [Route("Single/PowerCycle/BootToBios")]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
    [HttpPost]
    [ResponseType(typeof(string))]
    public async Task<IHttpActionResult> SinglePowerCycleBootToBios(EndpointIdDTO endpointId)
    {
      // Gated by the terminal right rather than the power or USBR right. "PowerCycleToBios True"
      // maps to EndpointOobOperationsPowerCycleToBios.
      return await ExecuteSingleOobOperation(MeshPowerCommands.PowerCycleToBios, endpointId, _accessRightsOnlyTerminal);
    }
    #endregion

    #region Commonality

    /// <summary>
    /// Shared body of every Multiple route. The checks run in order: null list, empty list, model
    /// state, so a missing body yields MODEL_CANNOT_BE_NULL_400 rather than a model-state message.
    /// Auditing happens only after the repository has processed the batch.
    /// </summary>
    private async Task<IHttpActionResult> ExecuteMultipleOOBOperation(MeshPowerCommands powerCommand, List<EndpointIdDTO> endpoints, AccessRights targetAccessRights)
    {
      if (endpoints == null)
        return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

      // An empty list is rejected before any repository call, so it produces neither a batch nor
      // audit entries.
      if (endpoints.Count == 0)
        return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400).ToString());

      // Model-state errors from binding are combined into one message string for the 400 response.
      if (!ModelState.IsValid)
        return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));

      // Caller info is fetched before the repository call because both the batch request and the
      // later audit entries use it.
      var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
      // The repository receives the permissions validator and the target rights and returns the
      // sorted result. Only its Accepted and Forbidden lists are read here.
      EndpointOperationsList endpointsList = await this.operationsRepository.ProcessOOBOEndpointsBatchRequest(Request, callerInfo, powerCommand, endpoints, permissionsValidator, targetAccessRights);
      // A null result is answered with 500 and nothing is audited.
      if (endpointsList == null)
        return InternalServerError();
      // && binds tighter than ||, so this is true when either list is non-null and has at least
      // one item. For example, 0 accepted and 2 forbidden endpoints still count as submitted and
      // write 2 audit entries.
      var requestsSubmitted = endpointsList.Accepted != null && endpointsList.Accepted.Count() > 0 || endpointsList.Forbidden != null && endpointsList.Forbidden.Count() > 0;
      if (requestsSubmitted)
      {
        // Taken once, so every entry of the batch shares the same end time.
        DateTime execEndTime = DateTime.UtcNow;
        var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
        // False selects the Multiple key, for example SleepLight gives "SleepLight False", which
        // maps to EndpointOOBOperation_Multiple_SleepLight.
        bool isSingleOperation = false;
        // Looked up once for the whole batch, since the command and the multiplicity are the same
        // for every endpoint.
        var eventAction = GetEventActionData(powerCommand, isSingleOperation);
        if (endpointsList.Accepted != null)
        {
          // Entries are awaited one at a time in list order. With 2 accepted and 1 forbidden
          // endpoint this writes 3 entries, the first two marked Accepted. An exception from the
          // logger ends the action after the repository has already processed the batch.
          foreach (var item in endpointsList.Accepted)
          {
            await LogLocalEvent(item.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, isSingleOperation, true);
          }
        }
        if (endpointsList.Forbidden != null)
        {
          foreach (var item in endpointsList.Forbidden)
          {
            // The false flag changes only the Event text to Forbidden. The entry's Action stays
            // the same as for accepted endpoints.
            await LogLocalEvent(item.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, isSingleOperation, false);
          }
        }
      }
      // The full list goes back with 200 even when nothing was accepted.
      return Ok(endpointsList);
    }

    /// <summary>
    /// Shared body of every Single route: it validates the DTO, asks the repository for one status
    /// and maps each status to an HTTP result. Only Success and ServiceNotAllowed write an audit
    /// entry; every other status returns without logging.
    /// </summary>
    private async Task<IHttpActionResult> ExecuteSingleOobOperation(MeshPowerCommands powerCommand, EndpointIdDTO endpointId, AccessRights targetAccessRights)
    {
      if (endpointId == null)
        return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

      if (!ModelState.IsValid)
        return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
      // The 409 and 403 error responses are built from the incoming Request, as are the
      // repository call and the audit caller info.
      using (var request = new System.Net.Http.HttpRequestMessage())
      {
        // Same caller lookup as the batch path. This repository call receives the target rights
        // but not the permissions validator.
        var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
        EndpointOpStatus status = await this.operationsRepository.ProcessOOBOEndpointRequest(Request, callerInfo, powerCommand, endpointId, targetAccessRights);
        // Taken right after the repository returns and before the switch, so the logged span
        // excludes the audit write.
        DateTime execEndTime = DateTime.UtcNow;
        switch (status)
        {
          // Success is audited as Accepted and returns the caller's own DTO.
          case EndpointOpStatus.Success:
            {
              var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
              // True selects the Single key, for example PowerOffSoft gives "PowerOffSoft True",
              // which maps to EndpointOOBOperations_Single_PowerOffSoft.
              var eventAction = GetEventActionData(powerCommand, true);
              await LogLocalEvent(endpointId.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, true, true);
              return Ok(endpointId);
            }
          // Invalid request, missing AMT, provisioning state, routing and firmware-support
          // problems all map to 400, each with its own error code, and none is audited.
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
            // Three statuses map to 409 Conflict: FwNotReady, RealmConflict and
            // UserConsentRequired, each with its own error code.
            return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
          case EndpointOpStatus.RealmConflict:
            return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REALM_CONFLICT_409).ToString()));
          // The only refusal that is audited. It writes a Forbidden entry with the same action a
          // success would use, then returns 403 with POWER_OP_NOT_ALLOWED_403.
          case EndpointOpStatus.ServiceNotAllowed:
            {
              var httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(Request);
              var eventAction = GetEventActionData(powerCommand, true);
              await LogLocalEvent(endpointId.EndpointId, eventAction.Item2, eventAction.Item1, httpCallerInfo, callerInfo, execEndTime, true, false);
              return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.POWER_OP_NOT_ALLOWED_403).ToString()));
            }
          case EndpointOpStatus.UserConsentRequired:
            return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));
          // Also 403, but with a different error code and no audit entry, unlike
          // ServiceNotAllowed.
          case EndpointOpStatus.UserWithoutAccess:
            return ResponseMessage(Request.CreateErrorResponse(System.Net.HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.POWER_OP_USER_FORBIDDEN_403).ToString()));
          // Returns a bare 404 with no extended error body.
          case EndpointOpStatus.NotFound:
            return NotFound();
          case EndpointOpStatus.InvalidEndpointId:
            return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
          // Any EndpointOpStatus member not listed above becomes 500.
          default:
            return InternalServerError();
        }
      }
    }

    /// <summary>
    /// Returns the command's enum name as the audit label (Item1) and its audit action (Item2). A
    /// key missing from the dictionary yields PowerAction. For example, PowerOn with
    /// isSingleOperation true looks up "PowerOn True". Enum.GetName gives null for a value that is
    /// not a defined member; concatenating a null label produces empty text in the audit strings.
    /// </summary>
    private Tuple<string, LogEventAction> GetEventActionData(MeshPowerCommands powerCommand, bool isSingleOperation)
    {
      // Enum.GetName gives the bare member name for a defined value, the same text the
      // interpolated key below starts with.
      string actionLabel = Enum.GetName(typeof(MeshPowerCommands), powerCommand); ;
      var eventAction = LogEventAction.PowerAction;
      // The bool is interpolated through bool.ToString, which yields "True" or "False" with a
      // capital letter. That matches the dictionary's own interpolation, so "PowerOn" with true
      // finds "PowerOn True".
      if (EventActionsDictionary.ContainsKey($"{powerCommand} {isSingleOperation}"))
        eventAction = EventActionsDictionary[$"{powerCommand} {isSingleOperation}"];
      return new Tuple<string, LogEventAction>(actionLabel, eventAction);
    }

    /// <summary>
    /// Writes one audit entry per call. callerInfo and httpCallerInfo are dereferenced directly, so
    /// neither may be null. ResourceName reads, for example, "Single OutOfBand PowerOn", and Event
    /// reads "Multiple OOB Operation's request submitted and Forbidden: PowerOffHard. EndpointID: "
    /// followed by the id.
    /// </summary>
    private async Task LogLocalEvent(string endpointId, LogEventAction eventAction, string actionLabel,
      HttpCallerInfo httpCallerInfo, CallerUserInfo callerInfo, DateTime execEndTime, bool isSingleOperation, bool isAcceptedRequest)
    {
      // The write is awaited, so the calling action does not continue until the logger's task
      // completes, and any exception from the logger reaches that action.
      await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
      {
        Source = LogEventSource.WebApi,
        Action = eventAction,
        TenantId = callerInfo.tenantId,
        Uri = httpCallerInfo.Uri,
        ResourceId = endpointId,
        ResourceType = LogResourceType.ENDPOINT,
        ResourceName = (isSingleOperation ? "Single" : "Multiple") + " OutOfBand " + actionLabel,
        CallerId = callerInfo.userId,
        CallerName = callerInfo.userName,
        CallerIpAddress = httpCallerInfo.CallerIPAddress,
        CallerUserAgent = httpCallerInfo.CallerUserAgent,
        Event = (isSingleOperation ? "Single" : "Multiple") + " OOB Operation's request submitted and " + (isAcceptedRequest ? "Accepted" : "Forbidden") + ": " + actionLabel + ". EndpointID: " + endpointId,
        ExecutionStartTimeUtc = execStartTime,
        ExecutionEndTimeUtc = execEndTime
      });
    }
    #endregion

  }
}
