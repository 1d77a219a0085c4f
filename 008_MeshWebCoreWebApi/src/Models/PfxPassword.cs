/*
 * Validates a PFX password by pattern: 8 to 255 characters with at least one digit, one lowercase
 * letter, one uppercase letter and one listed symbol.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class PfxPassword
    {
        [RegularExpression(@".*(?=^.{8,255}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*", ErrorMessage="Password must be 8-255 characters long and has at least one uppercase, lowercase, number and symbol.")]
        public string Password { get; set; }
    }
}
