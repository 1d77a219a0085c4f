/*
 * Tenant as exchanged through the API, with fields for who created and last modified it, and when.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class Tenant
    {
        public Guid CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public Guid TenantId { get; set; }

        public Guid? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }

        /// <summary>
        /// The name is required and capped at 450 characters, and the description at 1024.
        /// </summary>
        [Required]
        [MaxLength(450)]
        public string Name { get; set; }
    }
}
