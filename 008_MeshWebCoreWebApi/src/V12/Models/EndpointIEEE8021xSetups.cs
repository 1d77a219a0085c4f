/*
 * Defines a named 802.1X setup, with a required name of at most 32 characters, IEEE8021x_Settings
 * data and a tenant, plus a summary carrying the id, name and tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class _802_1XSetupDTO
    {
        public int SetupId { get; set; }

        [Required]
        [MaxLength(32)]
        public string SetupName { get; set; }

        [Required]
        public IEEE8021x_Settings Data { get; set; }

        public Guid TenantId;
    }

    public class _802_1XSetupSummary
    {
        public int SetupId { get; set; }
        public string SetupName { get; set; }
        public string TenantId { get; set; }
    }
}
