/*
 * Maps an audit-style server event: the time, source, action and argument codes, plus optional
 * tenant, resource and caller details.
 */
namespace MeshWebCore.WebApi.V12.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;
    
    public class ServerEvent
    {
        public System.DateTime Time { get; set; }
        
        public int Source { get; set; }
        
        public Guid? Entity { get; set; }
        
        public int Action { get; set; }
        
        public int Argument { get; set; }
        
        /// <summary>
        /// The context makes this binary(32), the same width as the node and mesh ids.
        /// </summary>
        [MaxLength(32)]
        public byte[] ArgumentId { get; set; }
        
        /// <summary>
        /// Made non-Unicode in the context; with no length it maps to varchar(max).
        /// </summary>
        public string ArgExtra { get; set; }
        
        /// <summary>
        /// This is a plain Guid with no navigation, so no link to Tenant is enforced.
        /// </summary>
        public Guid? TenantId { get; set; }
        
        [StringLength(256)]
        public string Uri { get; set; }
        
        [StringLength(128)]
        public string ResourceId { get; set; }
        
        [StringLength(64)]
        public string ResourceType { get; set; }
        
        [StringLength(128)]
        public string ResourceName { get; set; }
        
        public Guid? CallerId { get; set; }
        
        [StringLength(128)]
        public string CallerName { get; set; }
        
        [StringLength(64)]
        public string CallerIpAddress { get; set; }
        
        [StringLength(128)]
        public string CallerUserAgent { get; set; }
        
        public string Event { get; set; }
        
        /// <summary>
        /// Property named Id, so EF's convention makes it the primary key.
        /// </summary>
        public Guid Id { get; set; }
    }
}
