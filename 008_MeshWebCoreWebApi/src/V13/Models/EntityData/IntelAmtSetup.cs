/*
 * Maps one row of the IntelAmtSetup table, which holds a node's setup attempts, outcome times,
 * profile and state as plain columns with no navigation properties.
 */
namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("IntelAmtSetup")]
    public class IntelAmtSetup
    {
        /// <summary>
        /// The node identifier is limited to 32 bytes.
        /// </summary>
        [MaxLength(32)]
        public byte[] NodeID { get; set; }

        [StringLength(8)]
        public string PID { get; set; }

        /// <summary>
        /// Creation is the primary key, so two rows with the same creation time cannot both be
        /// stored.
        /// </summary>
        [Key]
        public DateTime Creation { get; set; }

        public Nullable<DateTime> LastAttempt { get; set; }

        public Nullable<DateTime> LastSetup { get; set; }

        public string Profile { get; set; }

        public Nullable<Guid> UserId { get; set; }

        public Nullable<short> State { get; set; }

        public string LastHelloAddress { get; set; }

        public string Extra { get; set; }

        public Nullable<int> ProfileId { get; set; }
    }
}
