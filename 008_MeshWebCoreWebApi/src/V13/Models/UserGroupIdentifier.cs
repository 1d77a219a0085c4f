namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// A user group as the V13 API names it, with the V13 access rights.
    /// </summary>
    public class UserGroupIdentifier
    {
        public int UserGroupId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public AccessRights AccessRights { get; set; }
    }
}
