// Stand-in for Microsoft.AspNet.Identity.MinimumLengthValidator (package Microsoft.AspNet.Identity.Core).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Refuses passwords shorter than a given length.</summary>
    public class MinimumLengthValidator : IIdentityValidator<string>
    {
        public MinimumLengthValidator(int requiredLength)
        {
            RequiredLength = requiredLength;
        }

        public int RequiredLength { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength)
            {
                return Task.FromResult(IdentityResult.Failed(string.Format("Passwords must be at least {0} characters.", RequiredLength)));
            }
            return Task.FromResult(IdentityResult.Success);
        }
    }
}
