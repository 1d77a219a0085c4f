using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Configurable data for Client FQDN.
    /// </summary>
    public class FQDNSettings
    {
        /// <summary>
        /// This value defines the source for the FQDN to be used by the device. 
        /// </summary>
        public FQDNSource FqdnSource { get; set; }
    }
}
