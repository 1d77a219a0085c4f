/*
 * Plain data holder for one node's record: identifiers, descriptive strings, agent version, power
 * state and several data blobs, each paired with an update time or serial. It has no behavior of
 * its own.
 */
using System;

namespace MeshAjaxServer
{
    public class NodeInfo
    {
        public byte[] NodeId { get; set; }
        public int NodeSerial { get; set; }
        public byte[] MeshId { get; set; }
        public DateTime LastUpdate { get; set; }
        public byte[] NodeData { get; set; }
        public string ComputerName { get; set; }
        public string ComputerDescription { get; set; }
        public int PlatformType { get; set; }
        public DateTime UpdateTime { get; set; }
        public int AgentVersion { get; set; }
        public int AgentIdentifier { get; set; }
        public byte[] PullData { get; set; }
        public int PullDataSerial { get; set; }
        public DateTime PullUpdateTime { get; set; }
        public byte[] ManagementData { get; set; }
        public int PowerState { get; set; }
        public DateTime PowerStateUpdate { get; set; }
        public int NodeIdentity { get; set; }
        public string Proxy { get; set; }
        public string Hostname { get; set; }
        public string TimeZone { get; set; }
    }
}
