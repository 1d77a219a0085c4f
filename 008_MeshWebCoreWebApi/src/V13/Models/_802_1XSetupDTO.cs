/*
 * Named 802.1X setup with its settings payload, with a name of at most 32 characters. TenantId is
 * a public field, not a property.
 */
using MeshInterface;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace MeshWebCore.WebApi.V13.Models
{
    public class _802_1XSetupDTO
    {
        public int SetupId { get; set; }

        [Required]
        [MaxLength(32)]
        public string SetupName { get; set; }

        [Required]
        public IEEE8021x_Settings Data { get; set; }

        public System.Guid TenantId;
    }
}
