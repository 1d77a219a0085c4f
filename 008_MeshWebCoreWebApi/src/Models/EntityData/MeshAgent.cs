/*
 * Entity for a stored agent binary keyed by a ten-character Key, with architecture, version, flags
 * and activation switches.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models.EntityData
{
    public partial class MeshAgent
    {
        [Key]
        [StringLength(10)]
        public string Key { get; set; }

        public short Architecture { get; set; }

        public int Version { get; set; }

        public System.DateTime ImportTime { get; set; }

        public int Flags { get; set; }

        public bool Active { get; set; }

        public bool UpdateAll { get; set; }

        /// <summary>
        /// Required, so a row cannot be saved without binary content.
        /// </summary>
        [Required]
        public byte[] AgentBinary { get; set; }

        public string Comment { get; set; }
    }
}
