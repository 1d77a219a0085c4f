/*
 * Reports server version, authentication mode, front-end storage type and API URL. It also exposes
 * fixed read-only API version data: latest number 14 and supported names v12, v13, v14 and latest.
 */
using System.Web;

namespace MeshWebCore.WebApi.Models
{
    public class EmaServerInfo
    {
        private const int CurrentLastApiVersionNumber = 14;
        private static readonly string[] CurrentSupportedApiVersions = { "v12", "v13", "v14", "latest" };

        public string EmaVersion { get; set; }
        public string AuthMode { get; set; }
        public string EmaFrontEndStorageType { get; set; }
        public string ApiUrl { get; set; }
        public int LatestApiVersionNumber { get; } = CurrentLastApiVersionNumber;
        public string[] SupportedApiVersions { get; } = CurrentSupportedApiVersions;
    }
}
