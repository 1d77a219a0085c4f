/*
 * Entity for one Intel AMT setup record, tied to a node by its 32-byte NodeID, with attempt times,
 * profile and state.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models.EntityData
{
    [Table(@"IntelAmtSetup")]
    public partial class IntelAmtSetup
    {
        [MaxLength(32)]
        public byte[] NodeID { get; set; }

        [StringLength(8)]
        public string PID { get; set; }

        /// <summary>
        /// Creation is the primary key, so each record needs a distinct creation timestamp.
        /// </summary>
        [Key]
        public DateTime Creation { get; set; }

        public DateTime? LastAttempt { get; set; }

        public DateTime? LastSetup { get; set; }

        public string Profile { get; set; }

        public Guid? UserId { get; set; }

        public short? State { get; set; }

        public string LastHelloAddress { get; set; }

        public string Extra { get; set; }

        public int? ProfileId { get; set; }
    }
}
