/*
 * Summary of an AMT profile with a required id, a name of up to 434 characters, a description of
 * up to 1024 characters, and TenantId carried as a string.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class AmtProfileSummary
    {
        [Required]
        public int AmtProfileId { get; set; }
        [Required]
        [MaxLength(434)]
        public string Name { get; set; }
        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }
        [Required]
        public string TenantId { get; set; }
    }
}
