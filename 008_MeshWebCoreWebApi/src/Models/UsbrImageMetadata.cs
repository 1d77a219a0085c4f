using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class UsbrImageMetadata
    {
        public Int32 UsbrImageId { get; set; }
        [Required, MaxLength(128)]
        public string FileName { get; set; }
        /// <summary>
        /// AllowEmptyStrings accepts an empty description but still rejects null.
        /// </summary>
        [Required(AllowEmptyStrings = true), MaxLength(256)]
        public string FileDescription { get; set; }
        public long FileBytes { get; set; }
        [JsonIgnore]
        public byte[] FileHash { get; set; }    // for serialization back to the browser, we want to exclude this property.
        public DateTime LastUpdated { get; set; }
        public Guid TenantId { get; set; }
        /// <summary>
        /// Unlike FileHash, this string form is serialized.
        /// </summary>
        public string FileHashString { get; set; }

        /// <summary>
        /// Whether SecureBoot can be enforced on the USB-R image 
        /// </summary>
        public bool EnforceSecureBoot { get; set; }
    }
}
