using MeshServersCommon.code;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace MeshWebCore.WebApi.Models
{

    /// <summary>
    /// Client credentials for API access
    /// </summary>
    public class ClientCredentials
    {
        /// <summary>
        /// These three members are hidden from data-contract serialization.
        /// </summary>
        [IgnoreDataMember]
        public int id { get; set; }

        [IgnoreDataMember]
        public Guid? userId { get; set; }   //user id in external system - not the EMA Server's Id

        [IgnoreDataMember]
        public Guid? client_id { get; set; }

        /// <summary>
        /// Client secret to be used to authenticating with the server as this client
        /// </summary>
        [Required]
        public string client_secret { get; set; }

        public Guid? tenantId { get; set; }

        /// <summary>
        /// Scopes that can be granted to client
        /// </summary>
        [Required]
        public MeshServersCommon.code.Globals.Scope scope { get; set; }

        /// <summary>
        /// Number of failed login attempts after which
        /// the client will be disabled
        /// </summary>
        [Range(5, 15)]
        public int? maxFailedLoginAttempts { get; set; }

        /// <summary>
        /// Lifetime of Auth token in hours
        /// </summary>
        [Range(1, 24)]
        public int? tokenLifetimeHours { get; set; }
    }

    /// <summary>
    /// Client credentials with user name
    /// </summary>
    public class ClientCredentialsAccount
    {
        /// <summary>
        /// This is the non-nullable account view, with name and enabled added and scope kept as a
        /// string.
        /// </summary>
        public int id { get; set; }
        public Guid userId { get; set; }   //user id in external system - not the EMA Server's Id
        public string name { get; set; }
        public Guid client_id { get; set; }
        public string client_secret { get; set; }
        public Guid tenantId { get; set; }
        public string scope { get; set; }
        public int maxFailedLoginAttempts { get; set; }
        public int tokenLifetimeHours { get; set; }
        public bool enabled { get; set; }
    }

    /// <summary>
    /// This object is used to create/ update client credentials
    /// </summary>
    public class ClientCredentialsDTO
    {
        /// <summary>
        /// Every field is optional, and only tokenLifetimeHours is range-checked when present.
        /// </summary>
        public string client_secret { get; set; }
        
        /// <summary>
        /// Lifetime of Auth token in hours
        /// </summary>
        [Range(1, 24)]
        public int? tokenLifetimeHours { get; set; }
        public bool? enabled { get; set; }
    }
}
