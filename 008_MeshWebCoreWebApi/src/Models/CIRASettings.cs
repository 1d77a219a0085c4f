using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// CIRA Settings for DTO
    /// </summary>
    public class CIRASettings
    {
        /// <summary>
        /// These are the same values Validate passes to CiraDomainSuffixValidationOperation.
        /// </summary>
        public const int EnvironmentSuffixMaxLength = 63;
        public const int MaxDnsSuffixes = 5;

        /// <summary>
        /// Represents whether or not a CIRA connection should be automatically attempted.
        /// </summary>
        public bool CIRATunnel;

        /// <summary>
        /// When true, Validate skips the environment detection suffix check.
        /// </summary>
        public bool AlwaysUseCira { get; set; }

        /// <summary>
        /// Represents a comma delimited list of up to 5 domain suffixes that are used by AMT for connection validation.
        /// </summary>
        [MaxLength(1024)] // Bigger max length to allow for DB Encryption
        public string EnvironmentDetectionDomainSuffix;

        /// <summary>
        /// Represents up to five lists of proxy servers that AMT will use in trying to establish a network connection.
        /// </summary>
        public List<CIRAProxy> CIRAProxies;
    }
}
