/*
 * Declares a single lookup that returns a Group by integer id.
 */
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public interface IGroupManagerWrapper
    {
        Group GetGroupById(int groupId);
    }
}
