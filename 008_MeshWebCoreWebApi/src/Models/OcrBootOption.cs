using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class OcrBootOption
    {
        /// <summary>
        /// One 256-character cap applies to both properties. Description has no Required and may be
        /// null.
        /// </summary>
        private const int MaxLength = 256;

        /// <summary>
        /// Required String who's value is an IDER URI
        /// </summary>
        [Required, MaxLength(MaxLength)]
        public string BootOption { get; set; }

        /// <summary>
        /// Optional description of Boot Option
        /// </summary>
        [MaxLength(MaxLength)]
        public string Description { get; set; }
    }
}
