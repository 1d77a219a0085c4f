// Stand-in for Microsoft.AspNet.Identity.PasswordVerificationResult (package Microsoft.AspNet.Identity.Core).
namespace Microsoft.AspNet.Identity
{
    /// <summary>Outcome of checking a password against its stored hash.</summary>
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        SuccessRehashNeeded = 2
    }
}
