/*
 * Carries a required password of 8 to 31 characters. It must contain a digit, a lowercase letter,
 * an uppercase letter and one character from the listed special ranges.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AdminCredential
    {
        /// <summary>
        /// Get or set the password 
        /// </summary>
        [Required]
        [RegularExpression(@"^(?=.{8,31}$)(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[\x20-\x21\x23-\x2B\x2D-\x2F\x3B-\x40\x5B-\x60\x7B-\x7E])[\x20-\x21\x23-\x2B\x2D-\x39\x3B-\x7E]*$",
            ErrorMessage = "Password has invalid format.")]
        public string Password { get; set; }
    }
}
