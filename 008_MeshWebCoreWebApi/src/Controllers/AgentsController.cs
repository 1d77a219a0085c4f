/*
 * Serves agent installer binaries for download through two GET routes, each reachable under both
 * the api/v14/agents and api/latest/agents prefixes and limited by role and scope filters. Each
 * action resolves the caller, asks the injected agent repository for the file bytes that match a
 * fixed architecture id, and returns them in a 200 response. That response is marked as an
 * attachment named by agentFileName, with an octet-stream content type. Any exception from the
 * repository or from building the response is logged against the caller's user id and turned into
 * a 500 response.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;

namespace MeshWebCore.WebApi.Controllers
{
    //F#458623 added a route with prefix api/v14 for backwards compatibility
    [RouteMultiPrefix("api/v14/agents")]
    [RouteMultiPrefix("api/latest/agents")]
    public class AgentsController : ApiController
    {
        /// <summary>
        /// File Name of the Agent's Installers
        /// </summary>
        public static readonly string agentFileName = "EmaAgent.exe";

        /// <summary>
        /// Source of the installer bytes; both actions call it, each with a different architecture
        /// id.
        /// </summary>
        private readonly IAgentRepository agentRepository;
        /// <summary>
        /// Turns the request principal's identity into the caller's user details, whose user id is
        /// used when logging failures.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;

        /// <summary>
        /// AgentsController Constructor
        /// </summary>
        /// <param name="agentRepository"></param>
        /// <param name="callerInfoHelper"></param>
        public AgentsController(IAgentRepository agentRepository, ICallerInfoHelper callerInfoHelper)
        {
            // Both dependencies are supplied from outside and stored without a null check; a
            // missing one shows up only when an action runs.
            this.agentRepository = agentRepository;
            this.callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Gets the bare-metal agent0Service.exe for Windows x64 systems
        /// </summary>
        [Route("getWin64Console")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetWin64Console()
        {
            //User information
            CallerUserInfo userInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // userInfo is resolved before the try so the catch block can log with the caller's
            // user id; a failure while resolving the caller is not caught here.
            try
            {
                // Architecture id 2 selects which stored file is returned, and the whole file is
                // held in memory as one byte array.
                byte[] result = await this.agentRepository.GetFileByArchitectureId(2);

                var httpContent = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(result)
                };
                // The attachment disposition tells browsers to save the body as a file named
                // agentFileName rather than display it.
                httpContent.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = agentFileName
                };
                // Octet-stream marks the body as opaque binary data.
                httpContent.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                return this.ResponseMessage(httpContent);
            }
            catch (System.Exception e)
            {
                // The exception object is passed along, so the log keeps the stack trace as well
                // as the fixed message.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, "Unexpected failure getting Win64 Console Agent File.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the agent's service installer for Windows x64 systems
        /// </summary>
        [Route("getWin64Service")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.EndpointManager
        )]
        public async Task<IHttpActionResult> GetWin64Service()
        {
            //User information
            CallerUserInfo userInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            try
            {
                // Same flow as GetWin64Console; only the architecture id (4) and the log message
                // differ, and the download keeps the same file name.
                byte[] result = await this.agentRepository.GetFileByArchitectureId(4);

                var httpContent = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(result)
                };
                httpContent.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = agentFileName
                };
                httpContent.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                return this.ResponseMessage(httpContent);
            }
            catch (System.Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, "Unexpected failure getting Win64 Service Agent File.");
                return InternalServerError();
            }
        }
    }
}
