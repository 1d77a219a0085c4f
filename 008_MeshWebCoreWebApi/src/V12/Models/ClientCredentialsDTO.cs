/*
 * Partial update fields. A null lifetime passes, and a lifetime that is set must be 1 to 24 hours.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class ClientCredentialsDTO
    {
        public string client_secret { get; set; }

        [Range(1, 24)]
        public int? tokenLifetimeHours { get; set; }

        public bool? enabled { get; set; }
    }
}
