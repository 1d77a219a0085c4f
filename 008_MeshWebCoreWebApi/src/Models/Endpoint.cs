namespace MeshWebCore.WebApi.Models
{
    using MeshInterface;
    using MeshServersCommon.code;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using NetworkInterface = MeshWebCore.WebApi.V12.Models.NetworkInterface;

    /// <summary>
    /// The details of one endpoint: its agent, group, power and connection state, network
    /// interfaces and, when the endpoint has Intel AMT, the MEInfo.
    /// </summary>
    public class Endpoint
    {
        [StringLength(EmaUtils.EndpointIdSize, MinimumLength = EmaUtils.EndpointIdSize)]
        public string EndpointId { get; set; }

        [StringLength(EmaUtils.EndpointIdSize, MinimumLength = EmaUtils.EndpointIdSize)]
        public string EndpointGroupId { get; set; }

        public string EndpointGroupName { get; set; }

        public DateTime? LastUpdate { get; set; }

        [StringLength(128)]
        public string ComputerName { get; set; }

        public string Fqdn { get; set; }

        public short? PlatformType { get; set; }

        public string AgentVersion { get; set; }

        public string AgentType { get; set; }

        public PowerState PowerState { get; set; }

        public DateTime PowerStateUpdate { get; set; }

        public bool IsConnected { get; set; }

        public bool IsCiraConnected { get; set; }

        public int NodeIdentity { get; set; }

        public string OperatingSystem { get; set; }

        public int NeighborsCount { get; set; }

        public BrandIdentity Brand { get; set; }

        public AgentLocalAdminMode AgentLocalAdminMode { get; set; }

        public IEnumerable<NetworkInterface> NetworkInterfaces { get; set; }

        public MEInfo MEInfo { get; set; }
    }
}
