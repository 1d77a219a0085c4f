/*
 * Holds the CIRA settings of an AMT profile and checks them. Validate looks at the domain suffix
 * list only when CIRATunnel is on and AlwaysUseCira is off. In that case it trims each
 * comma-separated entry and writes the trimmed list back into EnvironmentDetectionDomainSuffix. A
 * bad entry raises an exception, which becomes a failed OperationResult. IsTheSame compares two
 * instances by the tunnel flag and the suffix text.
 */
using System;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class CIRASettings : ConfigurationItem
    {
        public bool AlwaysUseCira { get; set; }

        // defines whether the device will use CIRA connection

        public bool CIRATunnel;
        public string EnvironmentDetectionDomainSuffix;

        // max proxy limit
        public const int MaxProxies = 15;

        public const int EnvironmentSuffixMaxLength = 190;
        /// <summary>
        /// When both suffixes start with this prefix, IsTheSame treats them as equal whatever
        /// follows it.
        /// </summary>
        public static string EnvironmentDetectionDomainSuffixStart = "R4nd0mD0main";

        private const int MaxDnsSuffixes = 5;

        public CIRASettings()
        {
            CIRATunnel = false;
        }

        public override OperationResult Validate()
        {
            var operationResult = new OperationResult();
            try
            {
                if (CIRATunnel && !AlwaysUseCira)
                {
                    if (string.IsNullOrWhiteSpace(EnvironmentDetectionDomainSuffix))
                        throw new Exception("CIRA domain suffix cannot be empty.");

                    // Split keeps empty entries, so "a.com,,b.com" or a trailing comma yields a
                    // zero-length entry that is caught below; six entries (five commas) already
                    // exceed MaxDnsSuffixes.
                    var envDomainSuffix = EnvironmentDetectionDomainSuffix.Split(',');

                    if (envDomainSuffix.Length > MaxDnsSuffixes)
                        throw new Exception("CIRA domain suffix limit is 5.");

                    var suffix = new System.Collections.ArrayList();
                    foreach (var domainSuffixStr in envDomainSuffix)
                    {
                        if (domainSuffixStr.Length == 0)
                            throw new Exception("CIRA domain suffix cannot be blank.");

                        // An entry of only spaces passes the zero-length check but trims to "",
                        // which CheckHostName reports as Unknown; any other host-name type passes,
                        // including an IPv4 or IPv6 literal.
                        if(domainSuffixStr.Trim().Length > EnvironmentSuffixMaxLength || Uri.CheckHostName(domainSuffixStr.Trim()) == UriHostNameType.Unknown)
                            throw new Exception("CIRA domain suffix is not valid.");

                        suffix.Add(domainSuffixStr.Trim());
                    }
                    // Example: " a.example.com , b.example.com" is stored back as
                    // "a.example.com,b.example.com"; if any entry throws, this line is skipped and
                    // the field keeps its original text.
                    EnvironmentDetectionDomainSuffix = string.Join(",",suffix.ToArray());
                }
                operationResult.Success = true;
            }
            catch (Exception ex)
            {
                operationResult.Success = false;
                operationResult.Message = ex.Message;
            }

            return operationResult;
        }

        public static bool IsTheSame(CIRASettings c1, CIRASettings c2)
        {
            if (c1 == null && c2 == null)
                return true;

            if (c1 != null && c2 != null)
            {
                if (c1.CIRATunnel != c2.CIRATunnel)
                    return false;

                if (!(c1.EnvironmentDetectionDomainSuffix?.StartsWith(EnvironmentDetectionDomainSuffixStart) == true &&
                      c2.EnvironmentDetectionDomainSuffix?.StartsWith(EnvironmentDetectionDomainSuffixStart) == true))
                {
                    if (!string.Equals(c1.EnvironmentDetectionDomainSuffix, c2.EnvironmentDetectionDomainSuffix))
                        return false;
                }

                return true;
            }

            return false;
        }
    }
}
