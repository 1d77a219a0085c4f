/*
 * Maps a managed node: its 32-byte id, its mesh, serials, and the agent, power, pull and
 * management data reported for it, along with descriptive strings.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class Node
    {
        /// <summary>
        /// EF's class-name-plus-Id convention makes this the key, and the context makes it
        /// binary(32).
        /// </summary>
        [MaxLength(32)]
        public byte[] NodeID { get; set; }
        
        public int NodeSerial { get; set; }
        
        /// <summary>
        /// This is binary(32), the same width as Mesh.MeshID, but no navigation or relationship is
        /// declared, so EF does not enforce a link.
        /// </summary>
        [MaxLength(32)]
        public byte[] MeshID { get; set; }
        
        public int MeshSerial { get; set; }
        
        public DateTime? LastUpdate { get; set; }
        
        /// <summary>
        /// NodeData, PullData and ManagementData have no length limit and map to varbinary(max).
        /// </summary>
        public byte[] NodeData { get; set; }
        
        /// <summary>
        /// This and the other string columns marked fixed-length in the context are nchar columns.
        /// Values shorter than the length come back padded with trailing spaces.
        /// </summary>
        [StringLength(128)]
        public string ComputerName { get; set; }
        
        [StringLength(256)]
        public string ComputerDescription { get; set; }
        
        public short? PlatformType { get; set; }
        
        public DateTime? UpdateTime { get; set; }
        
        public int? AgentVersion { get; set; }
        
        public int? AgentIdentifier { get; set; }
        
        public byte[] PullData { get; set; }
        
        public int? PullDataSerial { get; set; }
        
        public DateTime? PullUpdateTime { get; set; }
        
        public byte[] ManagementData { get; set; }
        
        public int? PowerState { get; set; }
        
        public DateTime? PowerStateUpdate { get; set; }
        
        /// <summary>
        /// The database generates this identity value. It is separate from the NodeID key.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int NodeIdentity { get; set; }
        
        [StringLength(256)]
        public string Proxy { get; set; }
        
        [StringLength(128)]
        public string Hostname { get; set; }
        
        /// <summary>
        /// Stored as nchar(20), so a value such as "UTC" is read back with 17 trailing spaces.
        /// </summary>
        [StringLength(20)]
        public string TimeZone { get; set; }
    }
}
