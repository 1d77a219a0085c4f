using Newtonsoft.Json;
using System;

namespace MeshWebCore.WebApi.Models
{
    public class ResumableResult
    {
        /// <summary>
        /// These are nullable so a result can be returned with id, sizes or expiry unset.
        /// </summary>
        public Guid? ResumableId { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long? UploadedBytes { get; set; }
        public long? FileSize { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Datetime in UTC
        /// </summary>
        public DateTime? Expiration { get; set; }
        public string ResourceUri { get; set; }

        /// <summary>
        /// TenantId and Created are kept server-side and never written to JSON responses.
        /// </summary>
        [JsonIgnore]
        public Guid TenantId { get; set; }

        [JsonIgnore]
        public DateTime? Created { get; set; }

        /// <summary>
        /// Whether SecureBoot can be enforced on the AMT endpoints
        /// </summary>
        public bool EnforceSecureBoot {get; set; }

    }
}
