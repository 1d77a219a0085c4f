/*
 * Checks a comma-separated list of CIRA environment-detection domain suffixes against a configured
 * maximum count and a per-suffix length limit. It returns a DataAnnotations ValidationResult that
 * is either Success or holds the first error found.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.Common
{
    public class CiraDomainSuffixValidationOperation
    {
        private readonly int _maxDnsSuffixes;
        private readonly int _environmentSuffixMaxLength;

        public CiraDomainSuffixValidationOperation(int maxDnsSuffixes, int environmentSuffixMaxLength)
        {
            _maxDnsSuffixes = maxDnsSuffixes;
            _environmentSuffixMaxLength = environmentSuffixMaxLength;
        }

        public ValidationResult ValidateEnvironmentDetectionDomainSuffix(string ciraSettingsEnvironmentDetectionDomainSuffix)
        {
            // Null, empty or whitespace-only input counts as valid, so the setting may be left
            // unset.
            if (string.IsNullOrWhiteSpace(ciraSettingsEnvironmentDetectionDomainSuffix))
            {
                return ValidationResult.Success;
            }

            // For example, "a.com,b.com" gives two entries; with a limit of 5, six entries fail
            // here before any entry is checked.
            var ciraDomains = ciraSettingsEnvironmentDetectionDomainSuffix.Split(',');
            if (ciraDomains.Length > _maxDnsSuffixes)
            {
                return new ValidationResult("CIRA domain suffix limit is 5.");
            }

            foreach (var ciraDomain in ciraDomains)
            {
                // An empty entry from a doubled or trailing comma, as in "a.com,,b.com", fails
                // here.
                if (ciraDomain.Trim().Length == 0)
                {
                    return new ValidationResult("CIRA domain suffix cannot be blank.");
                }

                // Each trimmed entry must fit the length limit and be recognised by
                // Uri.CheckHostName as a host name or IP address. Underscores are rejected in a
                // separate test on the untrimmed entry.
                if (ciraDomain.Trim().Length > _environmentSuffixMaxLength || 
                    Uri.CheckHostName(ciraDomain.Trim()) == UriHostNameType.Unknown ||
                    ciraDomain.Contains("_"))
                {
                    return new ValidationResult("CIRA domain suffix is not valid.");
                }
            }

            return ValidationResult.Success;
        }
    }
}
