/*
 * Bearer-token response shape whose property names are kept exactly as they serialize. Every field
 * is required; issued, expires and mfaRequired are held as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AccessToken
    {
        [Required]
        public string access_token { get; set; }

        [Required]
        public string token_type { get; set; }

        [Required]
        public long expires_in { get; set; }

        [Required]
        public string userName { get; set; }

        [Required]
        public string issued { get; set; }

        [Required]
        public string expires { get; set; }

        [Required]
        public string mfaRequired { get; set; }
    }
}
