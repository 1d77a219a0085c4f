/*
 * Checks a candidate secret against a SecretPolicy in two separate calls. IsSecretCompliant tests
 * the length bounds and, when required, character classes with a regex. IsPasswordInDisallowedList
 * looks the secret up through a DisallowedPasswordRepository built on the held database wrapper.
 * Both throw on a null policy and return false for a null, empty or whitespace secret. False means
 * non-compliant in the first call but not listed in the second.
 */
using System;
using System.Text.RegularExpressions;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.UserRoleSystem.Repositories;

namespace MeshServersCommon.code.SecretPolicy
{
    public class SecretPolicyEnforcer : ISecretPolicyEnforcer
    {
        /// <summary>
        /// For example "Abcdef1!" matches, while "abcdef1!" fails because no uppercase letter
        /// satisfies that lookahead.
        /// </summary>
        private const string ComplexPassRegex = @".*(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[&""'(\-_)=~#{[|`\\^@\]}^$*¨£µ%,;:!?./§+]).*"; // Password will contain at least one lower/upper case character, one digit and one special character

        private readonly IDBCoreWrapper _dbCoreWrapper;

        public SecretPolicyEnforcer()
        {
            _dbCoreWrapper = new DBCoreWrapper();
        }

        public SecretPolicyEnforcer(IDBCoreWrapper dBCoreWrapper)
        {
            _dbCoreWrapper = dBCoreWrapper;
        }

        public bool IsSecretCompliant(string secret, SecretPolicy policy)
        {
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            if (String.IsNullOrWhiteSpace(secret))
            {
                return false;
            }

            // Both bounds are inclusive: with 8 and 255, an 8-character secret passes and a
            // 7-character one fails. Complexity is checked only once the length passes.
            var isValid = secret.Length >= policy.MinimumLength && secret.Length <= policy.MaximumLength;

            if (isValid && policy.IsComplexityRequired)
            {
                isValid = Regex.IsMatch(secret, ComplexPassRegex);
            }

            return isValid;
        }

        public bool IsPasswordInDisallowedList(string secret, SecretPolicy policy)
        {
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }

            if (String.IsNullOrWhiteSpace(secret))
            {
                return false;
            }

            var disallowedWords = new DisallowedPasswordRepository(_dbCoreWrapper);

            if (policy.IsPasswordDisallowedListCheckingEnabled)
            {
                var result = disallowedWords.GetDisallowedPassword(secret);
                // The lookup's Success flag is returned directly as the answer.
                return result.Success;
            }

            // SecretPolicy.IsPasswordDisallowedListCheckingEnabled is set to false
            return false;
        }
    }
}
