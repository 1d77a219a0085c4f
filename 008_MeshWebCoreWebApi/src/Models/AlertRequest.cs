using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class AlertRequest
    {
        [Required]
        public List<EndpointIdDTO> EndpointIds { get; set; }

        /// <summary>
        /// The pattern needs at least one character. It allows only letters, digits, spaces, CR and
        /// LF.
        /// </summary>
        [Required]
        [MaxLength(255 * 2)] // Double number to account for newlines are being counted as two chars
        [RegularExpression(
            @"^[ \r\n\dA-Za-z0-9]+$",
            ErrorMessage = "Only alphanumeric characters, spaces, and newlines allowed")]
        public string Message { get; set; }

        /// <summary>
        /// A Duration outside 0 to 300 inclusive fails validation. When omitted, it binds as 0.
        /// </summary>
        [Range(0, 300)]
        public int Duration { get; set; }
    }
}
