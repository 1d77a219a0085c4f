/*
 * Request to adopt an endpoint. The id must be exactly 64 characters and the current admin
 * credential 8 to 31 characters; empty strings fail Required.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using System.ComponentModel.DataAnnotations;

    public class EndpointAdoptionRequest
    {
        const int EndpointIdLength = 64;
        const int MinPasswordLength = 8;
        const int MaxPasswordLength = 31;

        [Required(AllowEmptyStrings = false)]
        [StringLength(EndpointIdLength, MinimumLength = EndpointIdLength)]
        public string EndpointId { get; set; }

        [Required(AllowEmptyStrings = false)]
        [StringLength(MaxPasswordLength, MinimumLength = MinPasswordLength)]
        public string CurrentAdminCredential { get; set; }
    }
}
