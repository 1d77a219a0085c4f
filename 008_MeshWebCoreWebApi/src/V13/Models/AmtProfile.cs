/*
 * An existing profile: the new-profile fields plus a required id and a tenant id held as a string.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AmtProfile : AmtProfileNew
    {
        [Required]
        public int AmtProfileId { get; set; }
        public string TenantId { get; set; }
    }
}
