/*
 * Wraps the static GroupManager lookup of a group by id behind the IGroupManagerWrapper instance
 * interface, keeping no state.
 */
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using System.Web;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public class GroupManagerWrapper : IGroupManagerWrapper
    {
        public Group GetGroupById(int groupId)
        {
            return GroupManager.GetGroupById(groupId);
        }
    }
}
