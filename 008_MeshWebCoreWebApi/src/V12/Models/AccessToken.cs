/*
 * Carries the fields of an issued access token, each marked Required for model validation, with
 * the issue and expiry times held as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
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
        public string MfaRequired { get; set; }
    }
}
