/*
 * User lookups: name by Guid, ASP and internal info by name, and role by id, plus setting up a
 * root account from a username and password.
 */
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public interface IUserRepository
    {
        Task<string> GetUserNameByUserId(Guid userId);
        UserAspAndInternalInfo GetUserAspAndInternalInfoByName(string username);
        Role GetUserRoleById(Guid userId);
        void SetupUserForAzureRootAccount(string userName, string password);
    }
}
