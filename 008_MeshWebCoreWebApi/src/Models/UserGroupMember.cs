using System;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A member of a user group: the user's name, and the id that the membership calls fill in.
    /// </summary>
    public class UserGroupMember
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}
