using System.ComponentModel.DataAnnotations;
using System.Web;

namespace MeshWebCore.WebApi.Models
{
    public class AdminCredentialOptional
    {
        /// <summary>
        /// Same rule as AdminCredential, but without Required a null Password passes validation.
        /// </summary>
        [RegularExpression(@"^(?=.{8,31}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[\x20-\x21\x23-\x2B\x2D-\x2F\x3B-\x40\x5B-\x60\x7B-\x7E])[\x20-\x21\x23-\x2B\x2D-\x39\x3B-\x7E]*$", ErrorMessage = "Password has invalid format.")]
        public string Password { get; set; }
    }
}
