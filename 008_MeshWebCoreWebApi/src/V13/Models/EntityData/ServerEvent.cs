namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Id is the key by EF naming convention. Entity, TenantId and CallerId are nullable, so an
    /// event can be stored without a device, tenant or signed-in caller. Any text over its
    /// StringLength limit fails validation on save, so long caller user agents or names must be
    /// shortened first.
    /// </summary>
    public class ServerEvent
    {
        // Event time, in UTC format.
        public System.DateTime Time { get; set; }

        // The event source. This is based on the SourceType enum and indicates how the event got created. The function used to generate the event is also stored.
        public int Source { get; set; }

        // The event entity, this is often the NodeID or the userid of the agent that generated this event.
        public Nullable<Guid> Entity { get; set; }

        // Event details, the action id, defined in C# code.
        public int Action { get; set; }

        // id of the argument type.
        public int Argument { get; set; }

        // id of the specific object for the argument. example, a deviceid that got updated.
        [MaxLength(32)]
        public byte[] ArgumentId { get; set; }

        // the text of the argument, if any.
        public string ArgExtra { get; set; }

        // Multi-tenant support, tenantid can be null.
        public Guid? TenantId { get; set; }

        /// <summary>
        /// At most 256 characters, and query strings count toward that limit.
        /// </summary>
        [StringLength(256)]
        public string Uri { get; set; }

        // The resource being acted upon
        [StringLength(128)]
        public string ResourceId { get; set; }

        // Detail on the type of entity the user is interacting with (e.g. Device, User, Policy)
        [StringLength(64)]
        public string ResourceType { get; set; }

        // If the resource has a name (e.g. the name of the device we are interacting with)
        [StringLength(128)]
        public string ResourceName { get; set; }

        // The end-user that is undertaking the action
        public Guid? CallerId { get; set; }

        // The fullname of the end-user (this is the Azure AD name)
        [StringLength(128)]
        public string CallerName { get; set; }

        // The remote IP address the user is interacting from
        [StringLength(64)]
        public string CallerIpAddress { get; set; }

        // The remote useragent the user is interacting from (e.g. Chrome / Edge / Office)
        [StringLength(128)]
        public string CallerUserAgent { get; set; }

        // Metadata to store api responses
        public string Event { get; set; }

        // Unique Event ID
        public Guid Id { get; set; }
    }
}
