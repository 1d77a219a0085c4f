using AdminCredential = MeshWebCore.WebApi.V12.Models.AdminCredential;
using AdminCredentialOptional = MeshWebCore.WebApi.V12.Models.AdminCredentialOptional;
namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that unprovisions Intel AMT on one endpoint. The admin credential is needed only
    /// when the server holds no setup record for the endpoint.
    /// </summary>
    public class ManualUnprovisioningRequest
    {
        public string EndpointId { get; set; }

        public AdminCredentialOptional AdminCredential { get; set; }
    }
}
