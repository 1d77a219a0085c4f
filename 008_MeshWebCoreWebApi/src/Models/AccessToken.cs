/*
 * Token response model whose property names match the JSON field names directly. Every field is
 * required; expires_in is a long, while issued, expires and mfaRequired are kept as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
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
