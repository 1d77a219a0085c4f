/*
 * Wraps the TOTP code submitted for a multi-factor verification.
 */
namespace MeshWebCore.WebApi.Models
{
    public class MfaVerificationRequest
    {
        public TotpRequest TotpRequest { get; set; }
    }
}
