/*
 * Serves agent binaries for download over HTTP GET. Each action resolves the caller's identity and
 * asks the agent repository for the bytes stored under a fixed architecture id. It wraps those
 * bytes in a 200 response marked as an attachment of generic binary type. The two actions differ
 * only in the id they request and in the message logged when the lookup throws. Any exception
 * there is logged against the caller's user id and becomes a 500. Role and scope filter attributes
 * gate each action before its body runs.
 */
using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/agents")]
    public class AgentsV12Controller : ApiController
    {
        /// <summary>
        /// Source of the binary content, looked up by numeric architecture id.
        /// </summary>
        private readonly IAgentRepository agentRepository;
        private readonly ICallerInfoHelper callerInfoHelper;

        /// <summary>
        /// Download name written into Content-Disposition by both actions, so the console and
        /// service builds arrive under the same name; changing it renames every download.
        /// </summary>
        public static readonly string agentFileName = "EmaAgent.exe";

        public AgentsV12Controller(IAgentRepository agentRepository, ICallerInfoHelper callerInfoHelper)
        {
            this.agentRepository = agentRepository;
            this.callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Retrieves a Win64 Console agent.
        /// </summary>
        /// <remarks>Retrieves a Win64 Console agent.</remarks>
        [Route("getWin64Console")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetWin64Console()
        {
            // Caller info is resolved before the try block so the catch can tag its log entry with
            // the user id; an exception thrown here is outside that handler and leaves the action
            // unlogged.
            System.Security.Principal.IIdentity callerIdentity = base.RequestContext.Principal.Identity;
            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // The whole binary is buffered into a byte array before the response is built; the
                // id literal is the only thing that selects which build is returned.
                byte[] fileBinBytes = await agentRepository.GetFileByArchitectureId(2); //WIN64_CONS
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new ByteArrayContent(fileBinBytes);
                // An attachment disposition with a file name makes browsers save the content
                // instead of trying to display it.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = agentFileName
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return ResponseMessage(result);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting Win64 Console Agent File.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Retrieves a Windows service agent.
        /// </summary>
        /// <remarks>Retrieves a Windows service agent.</remarks>
        [Route("getWin64Service")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public async Task<IHttpActionResult> GetWin64Service()
        {
            System.Security.Principal.IIdentity callerIdentity = base.RequestContext.Principal.Identity;
            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(callerIdentity);

            try
            {
                // Same flow as GetWin64Console with another architecture id; keep the two in step
                // when changing headers or error handling.
                byte[] fileBinBytes = await agentRepository.GetFileByArchitectureId(4);     //PC_WIN64_SERVICE
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new ByteArrayContent(fileBinBytes);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = agentFileName
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return ResponseMessage(result);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting Win64 Service Agent File.");
                return InternalServerError();
            }
        }
    }
}
