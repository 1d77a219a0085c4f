/*
 * Exposes REST endpoints under api/v12/tenants that create, update, read, list and delete tenants,
 * each guarded by role and scope filters. Every action resolves the caller from the request
 * principal, validates its input, hands persistence to the tenants repository, logs unexpected
 * exceptions through a per-caller logger and maps each outcome to an HTTP status. Create, update
 * and delete write an audit entry only after they succeed, timed from when the controller was
 * constructed. GetAll reuses GetById for callers who are not global administrators, so the
 * own-tenant restriction lives in one place. Delete stops the tenant's connected Usbr sessions and
 * removes its resumables and images before it removes the tenant record.
 */
using MeshServersCommon;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Endpoint;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using MeshWebCore.WebApi.V12.Models;
using Microsoft.AspNet.Identity;
using System.Data.Entity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Net.Http;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Models;
using MeshWebCore.WebApi.V12.Models.Managers;
using ITenantsRepository = MeshWebCore.WebApi.V12.Models.Repositories.ITenantsRepository;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// This class represents REST-based web service endpoints of the Tenant entity.
    /// </summary>
    [RouteMultiPrefix("api/v12/tenants")]
    public class TenantsV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly ITenantsRepository tenantsRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc in every audit entry, so
        /// the logged duration runs from controller construction to the moment the audit entry is
        /// built.
        /// </summary>
        private readonly DateTime _execStartTime;
        private readonly IUsbrFileManager _usbrFileManager;
        private readonly IUsbrSessionRepository _usbrSessionRepository;
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        /// <summary>
        /// Used only when stopping sessions, to map a session's endpoint id to the id of its
        /// endpoint group.
        /// </summary>
        private readonly IEndpointData _endpointData;
        private readonly IEndpointGroupRepository _endpointGroupsRepository;

        /// <summary>
        /// Contructor for the controller
        /// </summary>
        /// <param name="tenantsRepository"></param>
        /// <param name="callerInfoHelper"></param>
        /// <param name="emaAuditLogger"></param>
        public TenantsV12Controller(ITenantsRepository tenantsRepository, 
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
            _execStartTime = DateTime.UtcNow;
            _usbrFileManager = usbrFileManager;
            _usbrSessionRepository = usbrSessionRepository;
            _usbrSessionWebApiRepo = usbrSessionWebApiRepository;
            _endpointGroupsRepository = endpointGroupsRepository;
            _endpointData = endpointData;
        }

        #region CRUD operations

        /// <summary>
        /// This operation is called by external clients to create a new instance of Tenant entity. If successful, the operation
        /// returns the new instance of Tenant class.
        /// </summary>
        /// <param name="tenant"></param>
        [Obsolete, Route("")]
        [HttpPost, BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator), ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.Tenant))]
        public IHttpActionResult Post(MeshWebCore.WebApi.Models.Tenant tenant)
        {
            // A missing body is rejected before the caller is resolved, so this 400 is never
            // logged.
            if (tenant == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            MeshWebCore.WebApi.Models.Tenant tenantResponseObject = null;
            var _isUniqueName = false;

            // The caller is resolved before model validation so that later failures can be logged
            // under the caller's user id.
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            var callerId = callerInfo.userId;
            if (!ModelState.IsValid)
            {             
                return BadRequest(ModelState);
            }

            // The name is trimmed before the uniqueness check, and the trimmed value is what gets
            // stored, so "  Acme " is checked and saved as "Acme". A null name goes through
            // unchanged.
            if (tenant.Name != null)
            {
                tenant.Name = tenant.Name.Trim();
            }
            try
            {
                // Uniqueness is checked in a separate call before the insert. An exception here
                // becomes a 500 and no tenant is created.
                _isUniqueName = tenantsRepository.CheckIfTenantNameIsUnique(tenant.Name);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected errror occured during the tenant name check for uniqueness");
                return InternalServerError();
            }
            // A name that is not unique gets 409 with TENANT_NAME_CONFLICT_409 and never reaches
            // the repository's Post.
            if (!_isUniqueName)
            {
                WebApiLogger.GetNLogger(callerId).Error("For tenant creation operation the input tenant name given already exists");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            // The repository receives the raw request and the caller identity along with the
            // trimmed model.
            try
            {
                //create a new tenant
                tenantResponseObject = tenantsRepository.Post(this.Request, tenant, RequestContext.Principal.Identity);

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected errror occured during creation of tenant");
                return InternalServerError();
            }
            // The repository signals failure by returning null rather than by throwing, so null is
            // also mapped to 500. The log text refers to creating the tenant's read-only roles
            // set.
            if (tenantResponseObject == null)
            {
                WebApiLogger.GetNLogger(callerId).Error("Unexpected errror occured during read-only roles set creation for the tenant");
                return InternalServerError();
            }

            // The audit TenantId is the caller's own tenant, while ResourceId and ResourceName
            // describe the new tenant.
            var callerInfoLog = _emaAuditLogger.GetHttpCallerInfo(this.Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.NewTenant,
                TenantId = callerInfo.tenantId,
                Uri = callerInfoLog.Uri,
                ResourceId = tenantResponseObject.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = tenantResponseObject.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerInfoLog.CallerIPAddress,
                CallerUserAgent = callerInfoLog.CallerUserAgent,
                Event = "Created Tenant '" + tenantResponseObject.Name + "'",
                ExecutionStartTimeUtc = this._execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // A successful create returns 200 with the created tenant in the body.
            return Ok(tenantResponseObject);
        }

        /// <summary>
        /// This operation is called by the client to modify an existing instance of Tenant entity. If successful, the operation
        /// returns the modified instance of Tenant class.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="tenant"></param>
        [Obsolete, Route("{tenantId?}")]
        [HttpPut, BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator), ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.Tenant))]
        public IHttpActionResult Put(Guid tenantId, [FromBody] MeshWebCore.WebApi.Models.Tenant tenant)
        {                      
            // An all-zero tenant id is rejected with 400 before the body or the caller is
            // examined.
            if (tenantId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }
            if (tenant == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant ur_existingtenant = null;
            MeshWebCore.WebApi.Models.Tenant exi = null;
            IIdentity identity = this.RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            var callerId = callerInfo.userId;

            // Model validation runs after the caller is resolved and before any repository call.
            if (!ModelState.IsValid)
            {               
                return BadRequest(ModelState);
            }

            try
            {
                // This lookup only confirms that the tenant exists. It returns the user-role
                // model, not the web model, and a null result gives 404.
                ur_existingtenant = tenantsRepository.GetById(tenantId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerId).Error(e, "Unexpected errror occured in repository while checking if the tenant exists before doing update operation");
                return InternalServerError();
            }
            if (ur_existingtenant == null)
            {
                return NotFound();
            }
            // Trimming happens after the existence check but before the update, so the stored name
            // has no surrounding spaces.
            if (tenant.Name != null)
            {
                tenant.Name = tenant.Name.Trim();
            }
            try
            {
                // Unlike Post, no uniqueness check is made here. The repository's Put decides, and
                // a null return from it is read below as a name conflict.
                exi = tenantsRepository.Put(this.Request, tenantId, tenant, identity);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerId).Error(e, "Unexpected errror occured during update of tenant in the repository");
                return InternalServerError();
            }
            // A null from Put becomes 409 TENANT_NAME_CONFLICT_409, even though the existence of
            // the tenant was already confirmed above.
            if (exi == null)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.TENANT_NAME_CONFLICT_409).ToString()));
            }

            // The audit entry records the returned tenant's id and name, that is, the values after
            // the update.
            var callerInfoLog = _emaAuditLogger.GetHttpCallerInfo(this.Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.EditTenant,
                TenantId = callerInfo.tenantId,
                Uri = callerInfoLog.Uri,
                ResourceId = exi.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = exi.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerInfoLog.CallerIPAddress,
                CallerUserAgent = callerInfoLog.CallerUserAgent,
                Event = "Modified Tenant '" + exi.Name + "'",
                ExecutionStartTimeUtc = this._execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            return Ok(exi);
        }

        /// <summary>
        /// This operation is called by the client to get information about a specific tenant entity whose Id is given.
        /// If successful, the operation returns the instance of Tenant class.
        /// </summary>
        /// <param name="tenantId"></param>
        [Obsolete, Route("{tenantId?}")]
        [HttpGet]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.Tenant))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.AccountManager,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator,
                                        RolesRepository.RoleEnum.EndpointGroupsUser),
        ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetById(string tenantId = null)
        {
            // The id is taken as a string so that malformed values can be answered with the API's
            // own 400 error code instead of a binding failure.
            if (String.IsNullOrEmpty(tenantId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }
            MeshWebCore.WebApi.Models.Tenant responseTenant = null;

            //get the caller id
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            var callerId = callerInfo.userId;

            Guid guidTenantId;
            // For example, "abc" fails to parse and returns 400 after logging, while
            // "00000000-0000-0000-0000-000000000000" parses and falls through to the empty-id
            // check below.
            if (!Guid.TryParse(tenantId, out guidTenantId))
            {
                WebApiLogger.GetNLogger(callerId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }
            if (guidTenantId == Guid.Empty)
            {
                return NotFound(); // Associated user is a super admin and user is therefore not associated with any tenant
            }

            // Any role other than GlobalAdministrator may read only its own tenant. A caller with
            // no tenant id is refused as well. This runs before the repository lookup, so a caller
            // from another tenant gets 403 whether or not the requested tenant exists.
            if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && 
                (callerInfo.tenantId == null || callerInfo.tenantId.Value != guidTenantId))
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // GetTenantById returns the web model used in the response, which differs from the
                // user-role model that GetById returns in Put and DeleteAsync.
                responseTenant = tenantsRepository.GetTenantById(guidTenantId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected failure getting tenant from repository.");
                return InternalServerError();
            }

            // An id that passed the access check but matches no tenant gives 404.
            if (responseTenant == null)
            {
                return NotFound();
            }
            return Ok(responseTenant);
        }

        /// <summary>
        /// This operation is called by the client to get information about the tenant entities.
        /// If successful, the operation returns a list of Tenant class instances.
        /// </summary>
        [Obsolete, Route("")]
        [HttpGet]
        [ResponseType(typeof(List<MeshWebCore.WebApi.Models.Tenant>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, 
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.AccountManager,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator,
                                        RolesRepository.RoleEnum.EndpointGroupsUser),
        ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetAll()
        {

            // This list stays null only on the paths that return early. Every successful path
            // assigns it.
            List<MeshWebCore.WebApi.Models.Tenant> responseTenants = null;

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            var callerId = callerInfo.userId;

            try
            {
                // Callers who are not global administrators are limited to their own tenant by
                // going through GetById, which applies the same parsing and access rules.
                if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                {
                    // Any result other than 200 from GetById fails this cast and becomes 404. For
                    // example, a caller with no tenant id passes the empty string (null
                    // Nullable<Guid>.ToString()), GetById answers 400, and this method returns
                    // 404. A 403 or 500 from GetById is reported as 404 in the same way.
                    var tenantResult = GetById(callerInfo.tenantId.ToString()) as OkNegotiatedContentResult<MeshWebCore.WebApi.Models.Tenant>;
                    if (tenantResult == null)
                    {
                        return NotFound();
                    }

                    // A successful lookup is wrapped in a one-element list so the response shape
                    // matches the global administrator case.
                    responseTenants = new List<MeshWebCore.WebApi.Models.Tenant>() { tenantResult.Content };
                }
                else
                {
                    // GlobalAdministrator callers get every tenant, in whatever order the
                    // repository returns them.
                    responseTenants = tenantsRepository.GetAll();
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the repository or GetById reach here. GetById
                // handles its own repository failures and returns a result instead.
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected failure getting all the tenants from repository.");
                return InternalServerError();
            }
            return Ok(responseTenants);
        }


        /// <summary>
        /// This operation is called by external clients to delete an instance of Tenant entity.
        /// </summary>
        /// <param name="tenantId"></param>
        [Obsolete, Route("{tenantId?}")]
        [HttpDelete, BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator), ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteAsync(string tenantId = null)
        {
            // Null or empty ids get 400 before the caller is resolved.
            if (String.IsNullOrEmpty(tenantId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            var callerIdentity = this.RequestContext.Principal.Identity;
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(callerIdentity);
            var callerId = callerInfo.userId;

            Guid guidTenantId;
            // Malformed ids are logged with the same message GetById uses and answered with 400.
            if (!Guid.TryParse(tenantId, out guidTenantId))
            {
                WebApiLogger.GetNLogger(callerId).Error("Error occured while getting the tenant due to input tenant Id not being valid Guid");
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            // Unlike GetById, which answers 404, an all-zero id is treated here as an invalid
            // parameter.
            if (guidTenantId == Guid.Empty)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.TENANTID_PARAMETER_INVALID_400).ToString());
            }

            MeshServersCommon.UserRoleSystem.Models.Tenant urTenant;
            try
            {
                // The lookup sits inside the try, so a repository exception gives 500 and a
                // missing tenant gives 404 before any cleanup starts.
                urTenant = tenantsRepository.GetById(guidTenantId);

                //Check existence
                if (urTenant == null)
                {
                    return NotFound();
                }
                // Session stop signals are sent first, using the route string rather than the
                // parsed Guid. Thread.Sleep then blocks the request thread for one second before
                // file cleanup begins.
                await StopActiveUsbrSessionForTenantAsync(tenantId, callerId); // stop if there are any active USBR session
                System.Threading.Thread.Sleep(1000);
                // Both file deletions use the Guid from the stored tenant and pass the full caller
                // info, not just the user id.
                await _usbrFileManager.DeleteResumablesByTenantIdAsync(urTenant.TenantId, callerInfo); // Delete the resumable created for the policy deployement
                await _usbrFileManager.DeleteTenantImages(urTenant.TenantId, callerInfo);
                // The tenant record is removed last. If any earlier step throws, the method
                // returns 500 and the record remains, but the signals already sent and the files
                // already deleted are not undone.
                tenantsRepository.DeleteById(urTenant, this.Request, callerIdentity);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerId).Error(ex, "Unexpected error occured during the delete tenant operation");
                return InternalServerError();
            }

            // The audit entry is built after the try. urTenant is always assigned by this point,
            // because every path where it could be null has already returned.
            var callerInfoLog = _emaAuditLogger.GetHttpCallerInfo(this.Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.RemoveTenant,
                TenantId = callerInfo.tenantId,
                Uri = callerInfoLog.Uri,
                ResourceId = urTenant.TenantId.ToString(),
                ResourceType = LogResourceType.TENANT,
                ResourceName = urTenant.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerInfoLog.CallerIPAddress,
                CallerUserAgent = callerInfoLog.CallerUserAgent,
                Event = "Deleted Tenant '" + urTenant.Name + "'",
                ExecutionStartTimeUtc = this._execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // A successful delete returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }
        #endregion CRUD operations
        /// <summary>
        /// Loads every session in the Connected state regardless of tenant, then for each one looks
        /// up its endpoint group and sends a stop signal when the group's TenantId equals tenantId.
        /// That comparison is ordinal string equality against the route text, not a Guid
        /// comparison. Each lookup is awaited in turn, so the cost grows with the number of
        /// connected sessions across all tenants.
        /// </summary>
        private async Task StopActiveUsbrSessionForTenantAsync(string tenantId, Guid callerId)
        {
            var sessions = await _usbrSessionRepository.GetUsbrSessionByState(UsbrSessionState.Connected); // get a list of sessions that are active
            foreach (var session in sessions)
            {
                var endpointGroupId = await _endpointData.GetEndpointGroupIdUsingEndpointIdAsync(session.EndpointId);
                // A session whose endpoint belongs to no endpoint group yields a null or empty id
                // and is skipped without a signal.
                if (!string.IsNullOrEmpty(endpointGroupId))
                {
                    var endpointGroup = await _endpointGroupsRepository.GetById(endpointGroupId);
                    if (endpointGroup != null && endpointGroup.TenantId == tenantId)
                    {
                        // Each matching session gets exactly one stop signal carrying the session
                        // id and the caller's user id. The call is not awaited, so nothing here
                        // confirms that the session actually stopped.
                        _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(new UsbrStopData
                        {
                            UsbrSessionId = session.UsbrSessionId,
                            UserId = callerId
                        }); // call the blast manager to stop the session
                    }
                }
            }
        }
    }
}
