using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.V13.Models.Repositories;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using System;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Web API controller to receive the Windows 64 agent.
    /// </summary>
    [RouteMultiPrefix("api/v13/agents")]
    public class AgentsV13Controller : ApiController
    {
        /// <summary>
        /// The name of the agent file.
        /// </summary>
        public static readonly string agentFileName = "EmaAgent.exe";

        /// <summary>
        /// Instance of agent repository and caller info helper service.
        /// </summary>
        private readonly IAgentRepository agentRepository;
        private readonly ICallerInfoHelper callerInfoHelper;

        /// <summary>
        /// Constructor with dependency injection of
        /// the agent repository and the caller info helper.
        /// </summary>
        public AgentsV13Controller(
            IAgentRepository agentRepository,
            ICallerInfoHelper callerInfoHelper)
        {
            // Store the injections.
            this.agentRepository = agentRepository;
            this.callerInfoHelper = callerInfoHelper; 
        }

        #region Get Agent File
        /// <summary>
        /// Async Get method to receive the console agent to send.
        /// </summary>
        /// <returns>Success/Exception.</returns>
        [HttpGet]
        [Route("getWin64Console")]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
            )]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetWin64Console()
        {
            // Caller info is read before the try block so the catch can log under the caller's id;
            // a failure here is not turned into a 500 by this method.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            try
            {
                // Get the file to send from the repository.
                byte[] fileByte = await agentRepository.GetFileByArchitectureId(2);

                // The response is built by hand so the content headers can be set; ResponseMessage
                // sends it as it is.
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // Add the file to the response message.
                result.Content = new ByteArrayContent(fileByte);
                // The "attachment" disposition makes browsers save the bytes instead of showing
                // them. The name comes from agentFileName, which both download endpoints share, so
                // renaming it changes both.
                result.Content.Headers.ContentDisposition =
                    new ContentDispositionHeaderValue("attachment") { FileName = agentFileName };
                // A generic binary type, so no client tries to read the executable as text.
                result.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");

                return ResponseMessage(result);
            }
            catch (Exception e)
            {
                // Any failure, including a repository error, is logged with the exception under
                // the caller, and the client gets a plain 500 with no detail.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Win64 Console Agent File.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Async Get method to receive the service agent to send.
        /// </summary>
        /// <returns>Success/Exception.</returns>
        [HttpGet]
        [Route("getWin64Service")]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.AccountManager,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
            )]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetWin64Service()
        {
            // Same flow as GetWin64Console; only the architecture id and the log message differ.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            try
            {
                // Get the file to send from the repository.
                byte[] fileByte = await agentRepository.GetFileByArchitectureId(4);

                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                // Add the file to the response message.
                result.Content = new ByteArrayContent(fileByte);
                result.Content.Headers.ContentDisposition =
                    new ContentDispositionHeaderValue("attachment") { FileName = agentFileName };
                result.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");

                return ResponseMessage(result);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Win64 Service Agent File.");
                return InternalServerError();
            }
        }
        #endregion
    }
}
