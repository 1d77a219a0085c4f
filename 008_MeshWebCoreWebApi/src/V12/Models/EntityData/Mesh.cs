/*
 * Maps a row of Meshs: a mesh's 32-byte id, serial, binary data, name and an optional owning
 * Tenant.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    [Table("Meshs")]
    public class Mesh
    {
        /// <summary>
        /// The key comes from EF's class-name-plus-Id convention, and the context makes it
        /// binary(32).
        /// </summary>
        [MaxLength(32)]
        public byte[] MeshID { get; set; }
        
        public int MeshSerial { get; set; }
        
        public DateTime? LastUpdate { get; set; }
        
        /// <summary>
        /// The legacy image and ntext types are forced for these columns, instead of the default
        /// varbinary(max) and nvarchar(max).
        /// </summary>
        [Column(TypeName = "image")]
        public byte[] MeshData { get; set; }
        
        [Column(TypeName = "ntext")]
        public string Name { get; set; }
        
        [Column(TypeName = "ntext")]
        public string Description { get; set; }
        
        public int? Version { get; set; }
        
        public DateTime? UpdateTime { get; set; }
        
        /// <summary>
        /// The database assigns this identity value on insert. It is not the key, and EF reads it
        /// back after SaveChanges.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int MeshIdentity { get; set; }
        
        /// <summary>
        /// This nullable foreign key to Tenant.TenantId lets a mesh exist without a tenant. It is
        /// the inverse of Tenant.Meshs.
        /// </summary>
        public Guid? TenantId { get; set; }
        
        public virtual Tenant Tenant { get; set; }
    }
}
