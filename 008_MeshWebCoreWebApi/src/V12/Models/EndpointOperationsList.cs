/*
 * Reports endpoints sorted into lists named after the HTTP outcome each one received. Any list
 * stays null if it is not set.
 */
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V12.Models
{
    public class EndpointOperationsList
    {
        public IEnumerable<EndpointIdDTO> Accepted { get; set; }

        public IEnumerable<EndpointIdDTO> Forbidden { get; set; }

        public IEnumerable<EndpointIdDTO> NotFound { get; set; }

        public IEnumerable<EndpointIdDTO> BadRequest { get; set; }

        public IEnumerable<EndpointIdDTO> InternalServerError { get; set; }
    }
}
