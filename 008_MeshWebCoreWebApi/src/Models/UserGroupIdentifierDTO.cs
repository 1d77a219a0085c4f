namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The user group to assign to an endpoint group.
    /// </summary>
    public class UserGroupIdentifierDTO
    {
        public int UserGroupId { get; set; }
    }
}
