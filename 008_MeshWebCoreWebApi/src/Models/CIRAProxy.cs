using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// DTO for CIRA proxy server
    /// </summary>
    public class CIRAProxy
    {
        /// <summary>
        /// Represents the authentication information for connecting to the proxy server. This field is determined by the profile's fieldInfoFormat field which can be a domain name or an IP address.
        /// </summary>
        [Required]
        public string AccessInfo { get; set; }

        /// <summary>
        /// Variants supported: 3  = IPv4; 201  = FQDN
        /// Represents the meaning of the data in the proxy server's accessInfo field.
        /// </summary>
        [Required]
        public AmtCiraProxyFormats InfoFormat { get; set; }

        /// <summary>
        /// Represents the port on which the proxy server listens.
        /// </summary>
        [Required]
        public ushort Port { get; set; }

        /// <summary>
        /// Represents the environment detection domain suffix used for proxy connection validation. This shall be the same domain suffix used for environment detection.
        /// </summary>
        [Required]
        public string DNSSuffix { get; set; }

        /// <summary>
        /// AMT CIRA Proxy server formats supported
        /// </summary>
        public enum AmtCiraProxyFormats
        {
            /// <summary>
            /// These numbers are the values AMT expects, so they must not be renumbered.
            /// </summary>
            IPv4 = 3,
            FQDN = 201
        }
    }
}
