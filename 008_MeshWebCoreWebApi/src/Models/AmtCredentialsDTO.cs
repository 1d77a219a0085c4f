using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Represents a set of AMT credentials in plain text
    /// </summary>
    public class AmtCredentialsDTO
    {
        /// <summary>
        /// Unlike AmtCredentialsSecuredPassword, this type has no Dispose, so the password remains
        /// an ordinary string.
        /// </summary>
        public string userName { get; set; }
        public string password { get; set; }
    }
}
