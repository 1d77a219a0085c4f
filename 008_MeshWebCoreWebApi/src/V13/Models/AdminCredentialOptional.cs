/*
 * Same password format as AdminCredential but not Required. A missing or empty password passes
 * validation, and only a supplied one is matched.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AdminCredentialOptional
    {
        /// <summary>
        /// Get or set the password 
        /// </summary>
        [RegularExpression(@"^(?=.{8,31}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[\x20-\x21\x23-\x2B\x2D-\x2F\x3B-\x40\x5B-\x60\x7B-\x7E])[\x20-\x21\x23-\x2B\x2D-\x39\x3B-\x7E]*$",
            ErrorMessage = "Password has invalid format.")]
        public string Password { get; set; }
    }
}
