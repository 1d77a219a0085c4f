/*
 * Shapes an endpoint for the API: the endpoint and group ids, host details, agent and power state,
 * connection flags, its network interfaces and MEInfo. Only the two ids and ComputerName carry
 * length checks; the other strings are unchecked.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using MeshInterface;
    using MeshServersCommon.code;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Net.NetworkInformation;
    using MeshWebCore.WebApi.Models;

    /// <summary>
    /// Both ids must be exactly EmaUtils.EndpointIdSize characters when present. A null id passes
    /// StringLength.
    /// </summary>
    public class Endpoint
    {
        /// <summary>
        /// In the StringLength message, {1} is filled with the maximum length, which here equals
        /// the minimum.
        /// </summary>
        [StringLength(EmaUtils.EndpointIdSize, MinimumLength = EmaUtils.EndpointIdSize, ErrorMessage = "The Id must be {1} characters.")]
        public string EndpointId { get; set; }

        /// <summary>
        /// Unlike in other models, this group id is not required.
        /// </summary>
        [StringLength(EmaUtils.EndpointIdSize, MinimumLength = EmaUtils.EndpointIdSize, ErrorMessage = "The Id must be {1} characters.")]
        public string EndpointGroupId { get; set; }
        
        public string EndpointGroupName { get; set; }

        public DateTime? LastUpdate { get; set; }

        /// <summary>
        /// At most 128 characters; null passes.
        /// </summary>
        [StringLength(128)]
        public string ComputerName { get; set; }

        public string Fqdn { get; set; }

        /// <summary>
        /// Nullable, so an unknown platform type stays null.
        /// </summary>
        public short? PlatformType { get; set; }

        public string AgentVersion { get; set; }

        public string AgentType { get; set; }

        public int PowerState { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so it holds DateTime.MinValue when it is never set.
        /// </summary>
        public DateTime PowerStateUpdate { get; set; }

        public bool IsConnected { get; set; }

        public bool IsCiraConnected { get; set; }

        public int NodeIdentity { get; set; }

        public string OperatingSystem { get; set; }

        public int NeighborsCount { get; set; }

        public AgentLocalAdminMode AgentLocalAdminMode { get; set; }

        /// <summary>
        /// All active network connections - IPv4 and IpV6. Physical and RemoteAccess.
        /// </summary>
        public IEnumerable<NetworkInterface> NetworkInterfaces { get; set; }
        public MEInfo MEInfo { get; set; }
    }

    /// <summary>
    /// Members of the enclosing namespace win over using directives. So NetworkInterface in
    /// Endpoint resolves to this class, not to System.Net.NetworkInformation.NetworkInterface.
    /// Every field is a plain string with no format checks.
    /// </summary>
    public class NetworkInterface
    {
        public string IPv4Address { get; set; }

        public string IPv6Address { get; set; }

        public string Subnet { get; set; }

        public string Gateway { get; set; }

        public string DnsSuffix { get; set; }

        public string Mac { get; set; }

        public string GatewayMac { get; set; }

        public string Description { get; set; }
    }
}
