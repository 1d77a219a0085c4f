using MeshInterface;
using System;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// An endpoint in the V13 API's lists. PowerState is the agent's power state number as the
    /// database stores it.
    /// </summary>
    public class EndpointSummary
    {
        public string EndpointId { get; set; }
        public string EndpointGroupId { get; set; }
        public string EndpointGroupName { get; set; }
        public string ComputerName { get; set; }
        public string Fqdn { get; set; }
        public int NodeIdentity { get; set; }
        public short? PlatformType { get; set; }
        public int? AgentVersion { get; set; }
        public int? AgentIdentifier { get; set; }
        public bool IsConnected { get; set; }
        public DateTime? LastUpdate { get; set; }
        public int PowerState { get; set; }
        public DateTime? PowerStateUpdate { get; set; }
        public string MEVersion { get; set; }
        public int? MEFWBuildNumber { get; set; }
        public bool? IsAmtVersionValid { get; set; }
        public IntelAmtProvisioningMode? AmtProvisioningMode { get; set; }
        public IntelAmtProvisioningState? AmtProvisioningState { get; set; }
        public IntelAmtControlMode AmtControlMode { get; set; }
        public bool IsCiraConnected { get; set; }
        public BrandIdentity Brand { get; set; }
    }
}
