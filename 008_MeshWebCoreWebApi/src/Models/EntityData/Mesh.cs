/*
 * Entity for a mesh row in the Meshs table. It holds a 32-byte MeshID, which is the key by EF
 * naming convention, plus a serial, blob data, a text name and description, and an optional
 * tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
    [Table(@"Meshs")]
    public partial class Mesh
    {
        [MaxLength(32)]
        public byte[] MeshID { get; set; }

        public int MeshSerial { get; set; }

        public DateTime? LastUpdate { get; set; }

        [Column(TypeName = @"image")]
        public byte[] MeshData { get; set; }

        [Column(TypeName = @"ntext")]
        public string Name { get; set; }

        [Column(TypeName = @"ntext")]
        public string Description { get; set; }

        public int? Version { get; set; }

        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// The database fills this on insert, and values set in code are not written.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int MeshIdentity { get; set; }

        public Guid? TenantId { get; set; }

        public virtual Tenant Tenant { get; set; }
    }
}
