/*
 * Sorts endpoint ids into outcome buckets, accepted, forbidden, not found, bad request and server
 * error. The sequences have no initializer, so each stays null until assigned.
 */
using System.Collections.Generic;
using System.Web;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.Models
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
