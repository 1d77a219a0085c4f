/*
 * Maps a stored agent build: its binary, architecture, version and activation flags, keyed by a
 * short string.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    
    public class MeshAgent
    {
        /// <summary>
        /// Primary key of at most 10 characters. The context makes it varchar(10).
        /// </summary>
        [Key]
        [StringLength(10)]
        public string Key { get; set; }
        
        public short Architecture { get; set; }
        
        public int Version { get; set; }
        
        public DateTime ImportTime { get; set; }
        
        public int Flags { get; set; }
        
        public bool Active { get; set; }
        
        public bool UpdateAll { get; set; }
        
        /// <summary>
        /// Required, so saving an agent with a null binary fails validation. The column has no
        /// length and becomes varbinary(max).
        /// </summary>
        [Required]
        public byte[] AgentBinary { get; set; }
        
        public string Comment { get; set; }
    }
}
