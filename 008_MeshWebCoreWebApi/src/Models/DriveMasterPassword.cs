/*
 * Carries a drive master password whose validation requires it to be present and 1 to 32
 * characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class DriveMasterPassword
    {
        private const int MinPasswordLength = 1;
        private const int MaxPasswordLength = 32;

        [Required, MinLength(MinPasswordLength), MaxLength(MaxPasswordLength)]
        public string? Password { get; set; }
    }
}
