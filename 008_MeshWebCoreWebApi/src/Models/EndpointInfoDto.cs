/*
 * Identifies an endpoint by id, host name and FQDN, each optional.
 */
namespace MeshWebCore.WebApi.Models
{
    public class EndpointInfoDto
    {
        public string? EndpointId { get; set; }
        public string? Hostname { get; set; }
        public string? Fqdn { get; set; }
    }
}
