using System;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that creates a user. Username is an e-mail address. Password is used only where
    /// the server keeps its own passwords, and must then meet the password policy.
    /// </summary>
    public class NewUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public int RoleId { get; set; }
        public Guid? TenantId { get; set; }
    }
}
