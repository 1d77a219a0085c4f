/*
 * Models an endpoint group with its permission flags, an update request that changes only the
 * description, and a summary with an endpoint count. Every group id must be exactly 64 characters.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;

    public class EndpointGroup
    {
        /// <summary>
        /// Required but with no length limit, so any non-empty name passes.
        /// </summary>
        [Required]
        public string Name { get; set; }
        [Required]
        public string Description { get; set; }
        /// <summary>
        /// MinLength and MaxLength together require exactly 64 characters.
        /// </summary>
        [Required]
        [MinLength(64)]
        [MaxLength(64)]
        public string EndpointGroupId { get; set; }
        /// <summary>
        /// Unchecked string with no format rule.
        /// </summary>
        public string TenantId { get; set; }
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// UInt16, so the type alone limits it to 0 through 65535; there is no attribute range.
        /// </summary>
        public UInt16 UserConsentKVM_Timeout { get; set; }

        public EndpointGroupPermissions Permissions { get; set; }

    }

    public class EndpointGroupUpdate
    {
        /// <summary>
        /// The description must be 1 to 1024 characters.
        /// </summary>
        [Required]
        [MinLength(1)]
        [MaxLength(1024)]
        public string Description { get; set; }

        [Required]
        [MinLength(64)]
        [MaxLength(64)]
        public string EndpointGroupId { get; set; }

    }


    public class EndpointGroupPermissions
    { // EMA-4650 converting all flags from int to bool.

        public bool AllowWakeup { get; set; }

        public bool AllowSleep { get; set; }

        public bool AllowReset { get; set; }

        public bool AllowTcpCommunication { get; set; }

        public bool AllowAlert { get; set; }

        public bool AllowConsole { get; set; }

        public bool AllowKvm { get; set; }

        public bool AllowFileAccess { get; set; }

        public bool AllowWmi { get; set; }

        public bool AllowLocation { get; set; }

        public bool AllowP2P { get; set; }

        public bool AllowUserConsentKVM { get; set; }
    }

    /// <summary>
    /// Lightweight listing entry with no validation attributes.
    /// </summary>
    public class EndpointGroupSummary
    {
        public string EndpointGroupId { get; set; }

        public string Name { get; set; }

        public int EndpointCount { get; set; }
    }
}
