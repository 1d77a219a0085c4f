/*
 * Listing form of an 802.1X setup: its id, its name, and its tenant as a string.
 */
using System.Web;

namespace MeshWebCore.WebApi.V13.Models
{
    public class _802_1XSetupSummary
    {
        public int SetupId { get; set; }
        public string SetupName { get; set; }
        public string TenantId { get; set; }
    }
}
