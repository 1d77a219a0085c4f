/*
 * Maps a row of the IntelAmtSetup table: the node, profile, state and attempt times of one Intel
 * AMT setup.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    [Table("IntelAmtSetup")]
    public class IntelAmtSetup
    {
        /// <summary>
        /// Becomes binary(32) through IsFixedLength in the context. It is not the key and has no
        /// relationship to Node.
        /// </summary>
        [MaxLength(32)]
        public byte[] NodeID { get; set; }
        
        /// <summary>
        /// Made fixed-length in the context, so it is stored as nchar(8) and padded to 8
        /// characters.
        /// </summary>
        [StringLength(8)]
        public string PID { get; set; }
        
        /// <summary>
        /// The creation time is the primary key, so two rows with the same Creation value collide.
        /// </summary>
        [Key]
        public DateTime Creation { get; set; }
        
        public DateTime? LastAttempt { get; set; }
        
        public DateTime? LastSetup { get; set; }
        
        /// <summary>
        /// Profile, LastHelloAddress and Extra have no length and become varchar(max) in the
        /// context.
        /// </summary>
        public string Profile { get; set; }
        
        public Guid? UserId { get; set; }
        
        public short? State { get; set; }
        
        public string LastHelloAddress { get; set; }
        
        public string Extra { get; set; }
        
        public int? ProfileId { get; set; }
    }
}
