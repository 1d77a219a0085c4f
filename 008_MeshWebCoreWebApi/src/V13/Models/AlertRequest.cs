/*
 * Request to send a message to a list of endpoints. The message is required and holds up to 510
 * letters, digits, spaces and line breaks, and Duration must lie between 0 and 300.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using MeshWebCore.WebApi.Models;
using EndpointIdDTO = MeshWebCore.WebApi.V12.Models.EndpointIdDTO;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AlertRequest
    {
        [Required]
        public List<EndpointIdDTO> EndpointIds { get; set; }

        [Required]
        [MaxLength(510)]
        [RegularExpression(@"^[ \r\n\dA-Za-z0-9]+$", ErrorMessage = "Only alphanumeric characters, spaces, and newlines allowed")]
        public string Message { get; set; }

        [Range(0, 300)]
        public int Duration { get; set; }
    }
}
