using System;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A USB redirection session as the API shows it: the session, its endpoint, images and user,
    /// its state as text, and how long it has run and been idle, in seconds.
    /// </summary>
    public class UsbrSessionMetadata
    {
        public Guid UsbrSessionId { get; set; }
        public string EndpointId { get; set; }
        public string EndpointName { get; set; }
        public int UsbrImageIsoId { get; set; }
        public int UsbrImageImgId { get; set; }
        public string UsbrImageIsoName { get; set; }
        public string UsbrImageImgName { get; set; }
        public string Status { get; set; }
        public DateTime LastUpdated { get; set; }
        public Guid UserId { get; set; }
        public string Username { get; set; }
        public int IdleTimeSeconds { get; set; }
        public int SessionDurationSeconds { get; set; }
    }
}
