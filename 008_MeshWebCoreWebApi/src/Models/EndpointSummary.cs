using System;
using MeshInterface;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// One line of an endpoint list: identity, group, agent, power and Intel AMT state.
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
        public PowerState PowerState { get; set; }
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
