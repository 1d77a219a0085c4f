namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// NodeID is the key by EF naming convention, which ignores case, and holds at most 32 bytes.
    /// MeshID and MeshSerial are stored as plain values, with no navigation property to Mesh
    /// declared in this model.
    /// </summary>
    public class Node
    {
        [MaxLength(32)]
        public byte[] NodeID { get; set; }

        public int NodeSerial { get; set; }

        [MaxLength(32)]
        public byte[] MeshID { get; set; }

        public int MeshSerial { get; set; }

        public Nullable<DateTime> LastUpdate { get; set; }

        public byte[] NodeData { get; set; }

        /// <summary>
        /// Text longer than the StringLength limits here fails validation on save, so reported
        /// names must fit first.
        /// </summary>
        [StringLength(128)]
        public string ComputerName { get; set; }

        [StringLength(256)]
        public string ComputerDescription { get; set; }

        public Nullable<short> PlatformType { get; set; }

        public Nullable<DateTime> UpdateTime { get; set; }

        public Nullable<int> AgentVersion { get; set; }

        public Nullable<int> AgentIdentifier { get; set; }

        public byte[] PullData { get; set; }

        public Nullable<int> PullDataSerial { get; set; }

        public Nullable<DateTime> PullUpdateTime { get; set; }

        public byte[] ManagementData { get; set; }

        // The reported power state of this node.
        public Nullable<int> PowerState { get; set; }

        // The updated time of the power state of this node.
        public Nullable<DateTime> PowerStateUpdate { get; set; }

        /// <summary>
        /// Set by the database on insert and read back after saving. It is not the key.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int NodeIdentity { get; set; }

        // The connection address of the remote proxy agent.
        [StringLength(256)]
        public string Proxy { get; set; }

        // Device's DNS hostname. When using Windows Auth, this is the name of the device.
        [StringLength(128)]
        public string Hostname { get; set; }

        // The time zone reported on the device. This is a standard Unix/Linux time zone such as America/Los_Angeles
        [StringLength(20)]
        public string TimeZone { get; set; }
    }
}
