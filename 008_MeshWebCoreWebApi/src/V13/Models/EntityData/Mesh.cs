/*
 * Maps a mesh row holding its identifier, serial, data blob and text fields, and links it to an
 * optional Tenant through the nullable TenantId.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("Meshs")]
    public class Mesh
    {
        [MaxLength(32)]
        public byte[] MeshID { get; set; }

        public int MeshSerial { get; set; }

        public Nullable<DateTime> LastUpdate { get; set; }

        /// <summary>
        /// The image and ntext column types fix the blob and text fields to these SQL Server types
        /// rather than the default mappings.
        /// </summary>
        [Column(TypeName = "image")]
        public byte[] MeshData { get; set; }

        [Column(TypeName = "ntext")]
        public string Name { get; set; }

        [Column(TypeName = "ntext")]
        public string Description { get; set; }

        public Nullable<int> Version { get; set; }

        public Nullable<DateTime> UpdateTime { get; set; }

        /// <summary>
        /// The database assigns this value on insert, so a value set in code before saving is not
        /// stored.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int MeshIdentity { get; set; }

        public Nullable<Guid> TenantId { get; set; }

        public virtual Tenant Tenant { get; set; }
    }
}
