// Stand-in for Microsoft.AspNet.Identity.IPasswordHasher (package Microsoft.AspNet.Identity.Core).
namespace Microsoft.AspNet.Identity
{
    /// <summary>Hashes passwords and checks a password against a stored hash.</summary>
    public interface IPasswordHasher
    {
        string HashPassword(string password);

        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }
}
