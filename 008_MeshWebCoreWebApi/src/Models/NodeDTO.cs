/*
 * Flat node record returned by the API, combining node fields with Intel ME firmware,
 * provisioning, AMT-link and brand details.
 */
using MeshInterface;
using MeshWebCore.WebApi.Models.EntityData;
using System;

namespace MeshWebCore.WebApi.Models
{
    public class NodeDTO
    {
        /// <summary>
        /// The ids are text here while the Node entity holds them as byte arrays, so whatever fills
        /// this object converts them.
        /// </summary>
        public string NodeID { get; set; }

        public string MeshID { get; set; }

        public string Name { get; set; }

        public DateTime? LastUpdate { get; set; }

        public string MEVersion { get; set; }

        public string ComputerName { get; set; }

        public string Fqdn { get; set; }

        public short? PlatformType { get; set; }

        public int? AgentVersion { get; set; }

        public int? AgentIdentifier { get; set; }

        public int? MEFWBuildNumber { get; set; }

        /// <summary>
        /// Unlike in the entity, power state and its update time are not nullable here, so a
        /// missing value shows as 0 or the default DateTime.
        /// </summary>
        public int PowerState { get; set; }

        public DateTime PowerStateUpdate { get; set; }

        public int ConnectionState { get; set; }

        public int NodeIdentity { get; set; }

        public short? ProvisioningMode { get; set; }

        public short? ProvisioningState { get; set; }

        public int AmtLinksCount { get; set; }

        public uint? AmtControlMode { get; set; }

        public BrandIdentity Brand { get; set; }
    }
}
