/*
 * Defines the request model for a client credentials account and the database row it maps to. The
 * request type hides id, userId and client_id from serializers that honor IgnoreDataMember, and it
 * uses nullable limits. The database type holds non-null Guids, a string scope and an enabled
 * flag.
 */
using static MeshServersCommon.code.Globals;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace MeshWebCore.WebApi.V12.Models
{
    public class ClientCredentials
    {
        [IgnoreDataMember]
        public int id { get; set; }

        [IgnoreDataMember]
        public Guid? userId { get; set; }

        [IgnoreDataMember]
        public Guid? client_id { get; set; }

        [Required]
        public string client_secret { get; set; }

        public Guid? tenantId { get; set; }

        [Required]
        public Scope scope { get; set; }

        /// <summary>
        /// Range lets null through; a value that is set must be 5 to 15.
        /// </summary>
        [Range(5, 15)]
        public int? maxFailedLoginAttempts { get; set; }

        [Range(1, 24)]
        public int? tokenLifetimeHours { get; set; }
    }

    // DB Model
    public class ClientCredentialsAccount
    {
        public int id { get; set; }
        public Guid userId { get; set; }
        public string name { get; set; }
        public Guid client_id { get; set; }
        public string client_secret { get; set; }
        public Guid tenantId { get; set; }
        public string scope { get; set; }
        public int maxFailedLoginAttempts { get; set; }
        public int tokenLifetimeHours { get; set; }
        public bool enabled { get; set; }
    }
}
