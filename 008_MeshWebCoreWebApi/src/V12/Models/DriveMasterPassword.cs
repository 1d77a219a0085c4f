/*
 * Wraps a required drive master password of 1 to 32 characters, set by the two constants.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class DriveMasterPassword
    {
        const int MinPasswordLength = 1;
        const int MaxPasswordLength = 32;

        [Required]
        [MinLength(MinPasswordLength)]
        [MaxLength(MaxPasswordLength)]
        public string Password { get; set; }
    }
}
