using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Response DTO for GET AMT Profiles.
    /// </summary>
    public class AmtProfile : AmtProfileNew
    {
        /// <summary>
        /// Primary Key
        /// </summary>
        [Required]
        public int AmtProfileId { get; set; }

        /// <summary>
        /// TenantID which this AMT profile belongs to.
        /// </summary>
        public string TenantId { get; set; }
    }
}
