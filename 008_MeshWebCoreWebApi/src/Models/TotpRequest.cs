/*
 * Carries a one-time code that validation requires to be exactly six characters.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class TotpRequest
    {
        [Required]
        [StringLength(6, ErrorMessage = "Invalid OTP length.", MinimumLength = 6)]
        public string Otp { get; set; }
    }
}
