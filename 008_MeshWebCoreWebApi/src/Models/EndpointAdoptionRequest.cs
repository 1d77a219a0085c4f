/*
 * Carries an endpoint adoption request. Validation requires a non-empty endpoint id of exactly 64
 * characters and a current admin credential of 8 to 31 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class EndpointAdoptionRequest
    {
        private const int EndpointIdLength = 64;
        private const int MinPasswordLength = 8;
        private const int MaxPasswordLength = 31;

        [Required(AllowEmptyStrings = false), StringLength(EndpointIdLength, MinimumLength = EndpointIdLength)]
        public string? EndpointId { get; set; }

        [Required(AllowEmptyStrings = false), StringLength(MaxPasswordLength, MinimumLength = MinPasswordLength)]
        public string? CurrentAdminCredential { get; set; }
    }
}
