/*
 * Carries the values HomeController reads from configuration to the home view: auth mode, API and
 * token paths, server name, version text, Ajax host and front-end storage type.
 */
using MeshServersCommon.code;

namespace Website.Models
{
    public class IndexModel
    {
        public MeshServersCommon.code.ServerSettings.AuthType AuthMode { get; set; }
        public string ApiUrl { get; set; }
        public string ApiVersion { get; set; }
        public string TokenUrl { get; set; }
        public string ServerName { get; set; }
        public string EMAVersion { get; set; }
        public string AjaxServerHost { get; set; }
        public string EMAFrontEndStorageType { get; set; }
    }
}
