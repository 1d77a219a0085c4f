using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A user group as listed under an endpoint group: id, name, description and access rights.
    /// </summary>
    public class UserGroupIdentifier
    {
        public int UserGroupId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public AccessRights AccessRights { get; set; }
    }
}
