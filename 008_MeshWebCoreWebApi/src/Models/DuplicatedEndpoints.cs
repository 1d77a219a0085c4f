/*
 * Groups an agent endpoint, an AMT endpoint and a list of abandoned endpoints, any of which may be
 * null.
 */
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models
{
    public class DuplicatedEndpoints
    {
        public EndpointInfoDto? AgentEndpoint { get; set; }
        public EndpointInfoDto? AmtEndpoint { get; set; }
        public List<EndpointInfoDto>? AbandonedEndpoints { get; set; }
    }
}
