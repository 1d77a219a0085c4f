/*
 * Answers an anonymous GET with public server details: the running assembly's version, the auth
 * mode, the front-end storage type and the API base URL. All of these are read from server
 * settings loaded on each request, and any exception is logged and returned as a bare 500.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.ServerSettings;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/emaServerInfo")]
    public class EmaServerInfoController : ApiController
    {
        private readonly IServerSettingManager _serverSettingManager;

        public EmaServerInfoController(IServerSettingManager serverSettingManager)
        {
            _serverSettingManager = serverSettingManager;
        }

        [AllowAnonymous]
        [ResponseType(typeof(EmaServerInfo))]
        [Route("")]
        [HttpGet]
        public async Task<IHttpActionResult> GetServerInfo()
        {
            try
            {
                // A new settings object is filled on every call, so the response shows the stored
                // settings at request time.
                var webServerSettings = new WebServerSettings(_serverSettingManager);
                await webServerSettings.GetServerSettingsAsync().ConfigureAwait(false);

                string emaVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var emaServerInfo = new EmaServerInfo {EmaVersion = emaVersion, AuthMode = webServerSettings.AuthType, EmaFrontEndStorageType = ((WebServerPublicSettings)webServerSettings).FrontEndStorageType, ApiUrl = "https://" + ((WebServerPublicSettings)webServerSettings).AjaxServerHost + "/api/"};

                return Ok(emaServerInfo);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger().Error(ex, "Error trying to get server information.");
                return InternalServerError();
            }
        }
    }
}
