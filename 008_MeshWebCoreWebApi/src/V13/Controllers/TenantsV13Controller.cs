using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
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
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Managers;
using MeshWebCore.WebApi.V13.Models.Repositories;
using ITenantsRepository = MeshWebCore.WebApi.V13.Models.Repositories.ITenantsRepository;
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

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Web API controller for tenant create, rename, read and delete under api/v13/tenants. Role
    /// and scope filters run before each action; the per-tenant read check is made in GetById.
    /// </summary>
    [RouteMultiPrefix("api/v13/tenants")]
    public class TenantsV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly ITenantsRepository tenantsRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime _execStartTime;
        private readonly IUsbrFileManager _usbrFileManager;
        private readonly IUsbrSessionRepository _usbrSessionRepository;
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        private readonly IEndpointGroupRepository _endpointGroupsRepository;
        private readonly IEndpointData _endpointData;

        public TenantsV13Controller(ITenantsRepository tenantsRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger, IUsbrFileManager usbrFileManager, IUsbrSessionRepository usbrSessionRepository, IUsbrSessionWebApiRepository usbrSessionWebApiRepository, IEndpointData endpointData, IEndpointGroupRepository endpointGroupsRepository)
        {
            _callerInfoHelper = callerInfoHelper;
            this.tenantsRepository = tenantsRepository;
            _emaAuditLogger = emaAuditLogger;
            // Taken when the controller is built, so every audit entry's start time is
            // construction time, not the moment the action began.
            _execStartTime = DateTime.UtcNow;
            _usbrFileManager = usbrFileManager;
            _usbrSessionRepository = usbrSessionRepository;
            _usbrSessionWebApiRepo = usbrSessionWebApiRepository;
            _endpointGroupsRepository = endpointGroupsRepository;
            _endpointData = endpointData;
        }


        /// <summary>
        /// This API is used to create a new tenant.
        /// <para/> - <strong>tenantName</strong> is the tenant name and is mandatory.
        /// <para/> - <strong>tenantDescription</strong> is the tenant description.
        /// <para/> Accessible only to Super Administrator
        /// <para> Security Notes: </para>
        /// <para> 1. A valid authentication token is needed to use this API. </para>
        /// <para> 2. The role policy for this API call is as follows: [Super Administrator] </para>
        /// <para> 3. The scope policy for this API call is as follows: [mesh.tenant.write] </para>
        /// </summary>
        [Route("")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Tenant))]
        public IHttpActionResult Post(Tenant tenant)
        {
            // Checked before ModelState, so a missing body gets the dedicated error code rather
            // than a model-state error.
            if (tenant == null)
            {
                return BadRequest((ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400)).ToString());
            }

            Tenant editedTenant = null;
            bool isTenantNameUnique = false;
            // The caller's identity is resolved before validation, because every later log line is
            // keyed by this user id.
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid userId = callerInfo.userId;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Trimmed before the uniqueness check and before saving, so " Acme " and "Acme" count
            // as the same name. A null name is passed on unchanged.
            if (tenant.Name != null)
                tenant.Name = tenant.Name.Trim();

            try
            {
                // Check to make sure that the tenant name given as input is unique
                isTenantNameUnique = tenantsRepository.CheckIfTenantNameIsUnique(tenant.Name);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured during the tenant name check for uniqueness");
                return InternalServerError();
            }

            // A duplicate name gives 409. The check is made before the insert and is separate from
            // it.
            if (!isTenantNameUnique)
            {
                WebApiLogger.GetNLogger(userId).Error("For tenant creation operation the input tenant name given already exists");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            try
            {
                editedTenant = tenantsRepository.Post(Request, tenant, RequestContext.Principal.Identity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Unexpected errror occured during creation of tenant");
                return InternalServerError();
            }

            // The repository signals failure by returning null, and that is treated as a server
            // error, not a client one.
            if (editedTenant == null)
            {
                WebApiLogger.GetNLogger(userId).Error("Unexpected errror occured during read-only roles set creation for the tenant");
                return InternalServerError();
            }

            // An audit entry is written only on success. Every failure path above returns without
            // one.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.NewTenant,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = editedTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = editedTenant.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Created Tenant '{editedTenant.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            return Ok(editedTenant);
        }


        /// <summary>
        /// This API is used to edit the details of a specific tenant.
        /// <para/> - <strong>tenantId</strong> is the tenant identifier.
        /// <para/> - <strong>tenantName</strong> is the tenant name and is mandatory.
        /// <para/> - <strong>tenantDescription</strong> is the tenant description.
        /// <para/> Accessible only to Super Administrator
        /// <para> Security Notes: </para>
        /// <para> 1. A valid authentication token is needed to use this API. </para>
        /// <para> 2. The role policy for this API call is as follows: [Super Administrator] </para>
        /// <para> 3. The scope policy for this API call is as follows: [mesh.tenant.write] </para>
        /// </summary>
        [Route("{tenantId?}")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Tenant))]
        public IHttpActionResult Put(Guid tenantId, [FromBody] Tenant tenant)
        {
            // Rejects the all-zero id before any other work is done.
            if (tenantId == Guid.Empty)
            {
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            // A missing body is rejected before the tenant lookup.
            if (tenant == null)
            {
                return BadRequest((ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400)).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant existingTenant = null;
            Tenant editedTenant = null;
            IIdentity callerIdentity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);
            Guid callerId = callerInfo.userId;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                existingTenant = tenantsRepository.GetById(tenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected errror occured in repository while checking if the tenant exists before doing update operation");
                return InternalServerError();
            }

            // Existence is checked first so that a missing tenant is a 404. After this, a null
            // from Put can only be read as a name clash.
            if (existingTenant == null)
            {
                return NotFound();
            }

            // Same trimming as in Post, so the repository compares and stores the trimmed name.
            if (tenant.Name != null)
                tenant.Name = tenant.Name.Trim();

            try
            {
                editedTenant = tenantsRepository.Put(Request, tenantId, tenant, callerIdentity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected errror occured during update of tenant in the repository");
                return InternalServerError();
            }

            // Put returned null for a tenant that exists, which this method reports as a name
            // conflict (409).
            if (editedTenant == null)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.EditTenant,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = editedTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = editedTenant.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Modified Tenant '{editedTenant.Name}'",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            return Ok(editedTenant);
        }


        /// <summary>
        /// This API is used to get a specific tenant.
        /// <para/> - <strong>tenantIdStr</strong> is the tenant identifier.
        /// <para> Security Notes: </para>
        /// <para> 1. A valid authentication token is needed to use this API. </para>
        /// <para> 2. The role policy for this API call is as follows: [Super Administrator, Tenant Administrator, Tenant User, User, Tenant Profiler] </para>
        /// <para> 3. The caller is allowed to see only the details of a tenant user's own tenant. </para>
        /// <para> 4. Super Administrator is allowed to see details of all tenants. </para>
        /// <para> 5. The scope policy for this API call is as follows: [mesh.tenant.read] </para>
        /// </summary>
        [Route("{tenantId?}")]
        [HttpGet]
        [ResponseType(typeof(Tenant))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetById(string tenantId = null)
        {
            // A missing or empty id, including the optional route segment left out, gives 400.
            if (string.IsNullOrEmpty(tenantId))
            {
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            Tenant tenant = null;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid callerId = callerInfo.userId;
            Guid tenatntIdGuid;
            // Text that is not a Guid is logged and answered with 400, the same as an empty id.
            if (!Guid.TryParse(tenantId, out tenatntIdGuid))
            {
                WebApiLogger.GetNLogger(callerId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            // An all-zero id is answered as not found without a repository call.
            if (tenatntIdGuid == Guid.Empty)
            {
                return NotFound();
            }

            // Tenant access checks.
            if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && callerInfo.tenantId != tenatntIdGuid)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                tenant = tenantsRepository.GetTenantById(tenatntIdGuid);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected failure getting tenant from repository.");
                return InternalServerError();
            }

            if (tenant == null)
            {
                return NotFound();
            }

            return Ok(tenant);
        }



        /// <summary>
        /// This API is used to get list of all the tenants.
        /// <para> Security Notes: </para>
        /// <para> 1. A valid authentication token is needed to use this API. </para>
        /// <para> 2. The role policy for this API call is as follows: [Super Administrator, Tenant Administrator, Tenant User, User, Tenant Profiler] </para>
        /// <para> 3. The caller is shown only the details of their own tenant except Super Administators who wull see all tenants. </para>
        /// <para> 4. The scope policy for this API call is as follows: [mesh.tenant.read] </para>
        /// </summary>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<Tenant>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetAll()
        {
            List<Tenant> tenantList = null;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            Guid callerId = callerInfo.userId;

            try
            {
                // Callers who are not Super Administrators get a one-item list built through
                // GetById, reusing its access checks.
                if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    // The Guid? prints in the standard hyphenated form, which GetById parses back;
                    // a caller without a tenant prints empty, which GetById refuses.
                    // Any result other than Ok, including 403 or 500, comes back as null.
                    OkNegotiatedContentResult<Tenant> tenatInfo = GetById(callerInfo.tenantId.ToString()) as OkNegotiatedContentResult<Tenant>;

                    // Every non-Ok outcome of GetById is reported here as 404.
                    if (tenatInfo == null)
                    {
                        return NotFound();
                    }

                    tenantList = new List<Tenant>() { tenatInfo.Content };
                }
                else
                {
                    // Full list from the repository. Exceptions from either branch are logged and
                    // give 500.
                    tenantList = tenantsRepository.GetAll();
                }

                
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected failure getting all the tenants from repository.");
                return InternalServerError();
            }

            return Ok(tenantList);
        }


        /// <summary>
        /// This API is used to delete a tenant.
        /// <para/> - <strong>tenantIdStr</strong> is the tenant identifier.
        /// <para/> Accessible only to Super Administrator
        /// <para> Security Notes: </para>
        /// <para> 1. A valid authentication token is needed to use this API. </para>
        /// <para> 2. The role policy for this API call is as follows: [Super Administrator] </para>
        /// <para> 3. The scope policy for this API call is as follows: [mesh.tenant.write] </para>
        /// </summary>
        [Route("{tenantId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteAsync(string tenantId = null)
        {
            // Same input rules as GetById, except that an all-zero id is a 400 further down.
            if (string.IsNullOrEmpty(tenantId))
            {
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            IIdentity callerIdentity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);
            Guid callerId = callerInfo.userId;
            Guid tenantIdGuid;

            if (!Guid.TryParse(tenantId, out tenantIdGuid))
            {
                WebApiLogger.GetNLogger(callerId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            // Here an all-zero id is a 400. GetById answers 404 for the same input.
            if (tenantIdGuid == Guid.Empty)
            {
                return BadRequest((ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400)).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant urTenant;

            try
            {
                urTenant = tenantsRepository.GetById(tenantIdGuid);

                // Returning inside the try means a missing tenant gets 404 before anything is
                // stopped or removed.
                if (urTenant == null)
                {
                    return NotFound();
                }

                // Order matters: stop sessions, remove resumable files, remove images, and only
                // then delete the tenant record. An exception at any step skips the steps after it
                // and the audit, and returns 500. Steps already done are not rolled back.
                await StopActiveUsbrSessionForTenantAsync(tenantId, callerId);

                // Wait for 1 second for the stop usbr session thread to finish
                Thread.Sleep(1000);

                // Uses the id from the stored record rather than the parsed input for the file and
                // image removal and the delete.
                await _usbrFileManager.DeleteResumablesByTenantIdAsync(urTenant.TenantId, callerInfo);

                await _usbrFileManager.DeleteTenantImages(urTenant.TenantId, callerInfo);

                tenantsRepository.DeleteById(urTenant, Request, callerIdentity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected error occured during the delete tenant operation");
                return InternalServerError();
            }

            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            // Name and id come from the record read before deletion, because the tenant no longer
            // exists at this point.
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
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
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // A successful delete returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }


        /// <summary>
        /// Goes through every session in the Sent state on the server, not only this tenant's, with
        /// one endpoint lookup and one group lookup per session. Sessions whose endpoint has no
        /// group id are skipped.
        /// </summary>
        private async Task StopActiveUsbrSessionForTenantAsync(string tenantId, Guid callerId)
        {
            IList<MeshServersCommon.code.DB.Models.UsbrSession> activeSessions = await _usbrSessionRepository.GetUsbrSessionByState(UsbrSessionState.Connected);
            foreach (MeshServersCommon.code.DB.Models.UsbrSession session in activeSessions)
            {
                string endpointGroupId = await _endpointData.GetEndpointGroupIdUsingEndpointIdAsync(session.EndpointId);
                if (!string.IsNullOrEmpty(endpointGroupId))
                {
                    EndpointGroup endpointGroup = await _endpointGroupsRepository.GetById(endpointGroupId);
                    // Exact string equality against the tenantId text from the request, so it is
                    // case-sensitive and the formats must match. A session whose group is gone is
                    // not stopped.
                    if (endpointGroup != null && endpointGroup.TenantId == tenantId)
                    {
                        UsbrStopData usbrStopData = new UsbrStopData()
                        {
                            UsbrSessionId = session.UsbrSessionId,
                            UserId = callerId
                        };
                        // The result of the stop signal is not awaited or checked here, so a
                        // session that fails to stop does not stop the delete.
                        _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(usbrStopData);
                    }
                }
            }
        }
    }
}
