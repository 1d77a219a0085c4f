using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Endpoint;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Managers;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using ITenantsRepository = MeshWebCore.WebApi.Models.Repositories.ITenantsRepository;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes route to this same controller, so the v14 and latest paths behave identically.
    /// </summary>
    [RouteMultiPrefix("api/v14/tenants")]
    [RouteMultiPrefix("api/latest/tenants")]
    public class TenantsController : ApiController
    {
        readonly ICallerInfoHelper _callerInfoHelper;
        readonly ITenantsRepository tenantsRepository;
        readonly IEmaAuditLogger _emaAuditLogger;
        readonly DateTime _execStartTime;
        readonly IUsbrFileManager _usbrFileManager;
        readonly IUsbrSessionRepository _usbrSessionRepository;
        readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        readonly IEndpointGroupRepository _endpointGroupsRepository;
        readonly IEndpointData _endpointData;

        /// <summary>
        /// All collaborators are injected. The USB-session, file, endpoint and group dependencies
        /// are used only by DeleteAsync.
        /// </summary>
        public TenantsController(
            ITenantsRepository tenantsRepository,
            ICallerInfoHelper callerInfoHelper,
            IEmaAuditLogger emaAuditLogger,
            IUsbrFileManager usbrFileManager,
            IUsbrSessionRepository usbrSessionRepository,
            IUsbrSessionWebApiRepository usbrSessionWebApiRepository,
            IEndpointData endpointData,
            IEndpointGroupRepository endpointGroupsRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            this.tenantsRepository = tenantsRepository;
            _emaAuditLogger = emaAuditLogger;
            // Web API creates a controller per request, so this marks the request start used as
            // ExecutionStartTimeUtc in every audit entry.
            _execStartTime = DateTime.UtcNow;
            _usbrFileManager = usbrFileManager;
            _usbrSessionRepository = usbrSessionRepository;
            _usbrSessionWebApiRepo = usbrSessionWebApiRepository;
            _endpointGroupsRepository = endpointGroupsRepository;
            _endpointData = endpointData;
        }

        /// <summary>
        /// Creates a new tenant in the database if none of the parameters are null.
        /// </summary>
        /// <param name="tenant"> Required body parameter to be of the following: if null abort with BadRequest, if name conflicts we abort with Conflict, otherwise from which we will create a tenant model (has Name). </param>
        /// <returns>
        /// InternalServerError: if the repository has internal exceptions
        /// Ok: containing the newly created tenant. 
        /// </returns>
        [Route("")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Tenant))]
        public IHttpActionResult Post(Tenant tenant)
        {
            // Checked before ModelState, so a missing body gets the ExtendedError code rather than
            // the model-state error list.
            if (tenant == null)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            Tenant newTenant = null;
            bool isTenantNameUnique = false;

            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            Guid userId = callerUserInfo.userId;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Trim any leading or trailing whitespace off the tenant name
            if (tenant.Name != null)
            {
                // Model validation above ran on the untrimmed name. The uniqueness check and the
                // stored name use the trimmed value, so a name of only spaces becomes empty here.
                tenant.Name = tenant.Name.Trim();
            }

            try
            {
                // Ensure tenant name is unique
                isTenantNameUnique = tenantsRepository.CheckIfTenantNameIsUnique(tenant.Name);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured during the tenant name check for uniqueness");

                return InternalServerError();
            }

            // Check the result of the uniqueness of the name before proceeding with the creation of the tenant
            if (!isTenantNameUnique)
            {
                WebApiLogger.GetNLogger(userId).Error("For tenant creation operation the input tenant name given already exists");

                // A name that is not unique gets 409 before any write is attempted.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            try
            {
                // If the tenant name is unique go ahead with the creation of the new tenant in the database
                newTenant = tenantsRepository.Post(Request, tenant, RequestContext.Principal.Identity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured during creation of tenant");

                return InternalServerError();
            }

            // Unexpected error occured if the tenant is null here
            if (newTenant == null)
            {
                // Post returning null without throwing is treated as a failed creation, not a
                // conflict.
                WebApiLogger.GetNLogger(userId).Error("Unexpected errror occured during read-only roles set creation for the tenant");

                return InternalServerError();
            }

            // EMAA-1420: Log this operation to audit log
            var logger = _emaAuditLogger;
            HttpCallerInfo httpCallerInfo = logger.GetHttpCallerInfo(Request);
            logger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.NewTenant,
                TenantId = callerUserInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = newTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = newTenant.Name,
                CallerId = callerUserInfo.userId,
                CallerName = callerUserInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Created Tenant '{newTenant.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // Send back a 200 HTTP Response with the newly created tenant model
            return Ok(newTenant);
        }

        /// <summary>
        /// Updates a tenant in the database if none of the parameters are null.
        /// </summary>
        /// <param name="tenantId"> The tenantId referring to the tenant to be modified </param>
        /// <param name="tenant"> Required body parameter to be of the following: if null abort with BadRequest, if name conflicts we abort with Conflict, otherwise from which we will create an updated tenant model (has Name). </param>
        /// <returns>
        /// InternalServerError: if the repository has internal exceptions
        /// BadRequest: if tenantId is empty or the tenant body is null
        /// NotFound: if the tenant does not exist in the database
        /// Ok: containing the updated tenant. 
        /// </returns>
        [Route("{tenantId?}")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Tenant))]
        public IHttpActionResult Put(Guid tenantId, [FromBody] Tenant tenant)
        {
            if (tenantId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            if (tenant == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant currentTenant = null;
            Tenant updatedTenant = null;

            IIdentity identityOfCaller = this.RequestContext.Principal.Identity;
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(identityOfCaller);
            Guid userId = callerUserInfo.userId;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Check if the tenant exists before we go any further
                currentTenant = tenantsRepository.GetById(tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured in repository while checking if the tenant exists before doing update operation");

                return InternalServerError();
            }
            
            if (currentTenant == null)
            {
                return NotFound();
            }

            // Trim any leading or trailing whitespace off the tenant name
            if (tenant.Name != null)
            {
                // Trimming happens after the existence check; a null name is passed to the
                // repository unchanged.
                tenant.Name = tenant.Name.Trim();
            }

            try
            {
                updatedTenant = tenantsRepository.Put(Request, tenantId, tenant, identityOfCaller);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured during update of tenant in the repository");

                return InternalServerError();
            }

            // Put has no separate uniqueness check, and existence was confirmed above. A null
            // result from the repository is therefore reported as a name conflict.
            if (updatedTenant == null)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            // EMAA-1420: Log this operation to audit log
            var logger = _emaAuditLogger;
            HttpCallerInfo httpCallerInfo = logger.GetHttpCallerInfo(Request);
            logger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.EditTenant,
                TenantId = callerUserInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = updatedTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = updatedTenant.Name,
                CallerId = callerUserInfo.userId,
                CallerName = callerUserInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Modified Tenant '{updatedTenant.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // Send back a 200 HTTP Response with the updated tenant model
            return Ok(updatedTenant);
        }

        /// <summary>
        /// Get a tenant by ID if the given ID exists.
        /// </summary>
        /// <param name="tenantId"> The tenantId referring to the tenant to be returned </param>
        /// <returns>
        /// InternalServerError: if the repository has internal exceptions
        /// BadRequest: if tenantId is missing or has been invalidly entered
        /// NotFound: if tenantId is empty or the tenant does not exist in the database
        /// Ok: containing the requested tenant. 
        /// </returns>
        [Route("{tenantId?}")]
        [HttpGet]
        [ResponseType(typeof(Tenant))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetById(string tenantId = null)
        {
            // Taking the id as a string lets a malformed value get the ExtendedError 400 below
            // instead of a binding failure.
            if (String.IsNullOrEmpty(tenantId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            Tenant tenant = null;

            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            Guid userId = callerUserInfo.userId;

            // Convert tenantId to GUID
            Guid tenantIdOutput;
            if (!Guid.TryParse(tenantId, out tenantIdOutput))
            {
                WebApiLogger.GetNLogger(userId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");

                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }
            // An empty Guid gives NotFound here, while DeleteAsync answers the same input with
            // BadRequest.
            if (tenantIdOutput == Guid.Empty)
            {
                return NotFound();
            }

            // If the caller is not an administrator, then verify that they can actually access the tenant resource as they cannot retrieve resources from other tenants they are not affiliated with
            if (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator
                && callerUserInfo.tenantId != tenantIdOutput)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                tenant = tenantsRepository.GetTenantById(tenantIdOutput);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected failure getting tenant from repository.");

                return InternalServerError();
            }

            if (tenant == null)
            {
                return NotFound();
            }
            return Ok(tenant);
        }

        /// <summary>
        /// Get all tenants in database.
        /// </summary>
        /// <returns>
        /// InternalServerError: if the repository has internal exceptions
        /// OK: if no repository exceptions occur, leading to a list of tenants queried from the database
        /// </returns>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<Tenant>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetAll()
        {
            List<Tenant> tenantsList = null;

            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            Guid userId = callerUserInfo.userId;

            try
            {
                // If the caller isn't a system administrator, just return their tenant
                if (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    // This reuses GetById, so its checks apply to the caller's own tenant id. Any
                    // non-Ok result (400, 403, 404 or 500) is turned into NotFound below.
                    OkNegotiatedContentResult<Tenant> okTenantResult = GetById(callerUserInfo.tenantId.ToString()) as OkNegotiatedContentResult<Tenant>;
                    if (okTenantResult == null)
                    {
                        return NotFound();
                    }

                    // A non-administrator always receives a list of exactly one tenant.
                    tenantsList = new List<Tenant>() { okTenantResult.Content };
                }
                else
                {
                    // They have system administrator privileges, so return all tenants
                    tenantsList = tenantsRepository.GetAll();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected failure getting all the tenants from repository.");

                return InternalServerError();
            }
            return Ok(tenantsList);
        }


        /// <summary>
        /// Deletes a tenant from the database 
        /// </summary>
        /// <param name="tenantId"> The tenantId referring to the tenant to be deleted </param>
        /// <returns>
        /// InternalServerError: if the repository has internal exceptions
        /// BadRequest: if tenantId is missing, invalid or empty
        /// NotFound: if the tenant to be deleted doesn't exist
        /// NoContent: no content returned with OK result.
        /// </returns>
        [Route("{tenantId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteAsync(string tenantId = null)
        {
            if (String.IsNullOrEmpty(tenantId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            IIdentity callerIdentity = this.RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);
            Guid callerId = callerInfo.userId;

            // Convert tenantId to GUID
            Guid tenantInt;
            if (!Guid.TryParse(tenantId, out tenantInt))
            {
                WebApiLogger.GetNLogger(callerId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");

                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }
            // An empty Guid is rejected as invalid rather than looked up.
            if (tenantInt == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant urTenant;
            try
            {
                // Check if the tenant exists before we go any further
                urTenant = tenantsRepository.GetById(tenantInt);
                if (urTenant == null)
                {
                    return NotFound();
                }

                // The raw route string is passed here, not the parsed Guid, because the helper
                // compares it as text against EndpointGroup.TenantId.
                await StopActiveUsbrSessionForTenantAsync(tenantId, callerId);
                // The stop signals above are sent without waiting for any confirmation, so this
                // fixed one-second pause is the only gap between asking sessions to stop and
                // deleting their files. It blocks the request thread for the full second, even
                // when no session was stopped.
                Thread.Sleep(1000);

                // The order is sessions, resumable files, images, then the database row. If any
                // step throws, the later steps are skipped and earlier ones are not undone. The
                // tenant row then still exists, so the delete can be retried.
                await _usbrFileManager.DeleteResumablesByTenantIdAsync(urTenant.TenantId, callerInfo);
                await _usbrFileManager.DeleteTenantImages(urTenant.TenantId, callerInfo);
                tenantsRepository.DeleteById(urTenant, Request, callerIdentity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected error occured during the delete tenant operation");

                return InternalServerError();
            }

            // EMAA-1420: Log this operation to audit log
            var logger = _emaAuditLogger;
            HttpCallerInfo httpCallerInfo = logger.GetHttpCallerInfo(Request);
            // Reached only when every delete step succeeded. The name comes from urTenant, read
            // before the row was removed.
            logger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.RemoveTenant,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = urTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = urTenant.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Deleted Tenant '{urTenant.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });

            // Send back a 204 HTTP response
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Sends a stop signal for each active USB session whose endpoint belongs to a group of the
        /// given tenant. It returns once the signals are sent, not once sessions have stopped.
        /// </summary>
        private async Task StopActiveUsbrSessionForTenantAsync(string tenantId, Guid callerId)
        {
            // Every active session on the server is fetched and filtered here one by one. Each
            // session costs two lookups, so the time grows with all active sessions, not just this
            // tenant's.
            List<UsbrSession> activeSessions = await _usbrSessionRepository.GetUsbrSessionByState(UsbrSessionState.Connected);

            foreach (var session in activeSessions)
            {
                string endpointGroupId = await _endpointData.GetEndpointGroupIdUsingEndpointIdAsync(session.EndpointId);
                // Sessions whose endpoint has no group id, or whose group no longer exists, are
                // skipped and left running.
                if (!string.IsNullOrEmpty(endpointGroupId))
                {
                    EndpointGroup endpointGroup = await _endpointGroupsRepository.GetById(endpointGroupId);
                    // Tenant match is exact string equality, so an id that parses to the same Guid
                    // but is written in another case or format will not match.
                    if (endpointGroup != null && endpointGroup.TenantId == tenantId)
                    {
                        // The call is not awaited and returns no status, so a failed stop is not
                        // detected here.
                        _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(new UsbrStopData
                        {
                            UsbrSessionId = session.UsbrSessionId,
                            UserId = callerId
                        });
                    }
                }
            }
        }
    }
}
