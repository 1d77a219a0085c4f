using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using Xunit;

namespace Backend.Tests.Database
{
    [Collection(StandInDatabaseCollection.Name)]
    public class SecurityTests
    {
        internal static Tenant AddTenant(string name)
        {
            var tenant = new Tenant { Name = name, Description = "d", CreatedOn = DateTime.UtcNow, Valid = true };
            Assert.True(new TenantsRepository().AddTenants(new List<Tenant> { tenant }).Success);
            return tenant;
        }

        internal static User AddUser(string name, Guid tenantId)
        {
            // Made by someone: only the root account is made by the all-zero id.
            var user = new User { Name = name, CreatedOn = DateTime.UtcNow, CreatedBy = Guid.NewGuid(), Valid = true, TenantId = tenantId };
            Assert.True(new UsersRepository().AddUsers(new List<User> { user }).Success);
            return user;
        }

        [Fact]
        public void TenantIsAddedUpdatedAndItsNameCannotBeTakenTwice()
        {
            var repository = new TenantsRepository();
            var tenant = AddTenant("Tenant A");

            tenant.Description = "changed";
            var updated = repository.UpdateTenants(new List<Tenant> { tenant });
            var read = (Tenant)repository.GetTenantById(tenant.TenantId).Result;
            var duplicate = repository.AddTenants(new List<Tenant> { new Tenant { Name = "Tenant A", Description = "", CreatedOn = DateTime.UtcNow } });

            Assert.True(updated.Success);
            Assert.Equal("Tenant A", read.Name);
            Assert.Equal("changed", read.Description);
            Assert.False(duplicate.Success);
        }

        [Fact]
        public void UserJoinsAGroupAndLeavesItOnlyOnce()
        {
            var tenant = AddTenant("Tenant B");
            var user = AddUser("bob", tenant.TenantId);
            var added = new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true } });
            var groupId = int.Parse(added.Result.ToString());
            var membership = new Dictionary<int, List<Guid>> { { groupId, new List<Guid> { user.UserId } } };
            var repository = new UserGroupsRepository();

            Assert.True(repository.AddUsersToGroups(membership).Success);
            var createdBy = new SqlCommand("SELECT CreatedBy FROM Security.UsersInGroups WHERE UserId = @UserId");
            createdBy.Parameters.AddWithValue("@UserId", user.UserId);
            Assert.Equal(Guid.Empty, DBCore.ExecuteScalarSafe(createdBy, true).Result);
            var members = (List<User>)repository.GetUsersInGroup(groupId).Result;
            Assert.Equal(user.UserId, members.Single().UserId);
            Assert.True(repository.RemoveUsersFromGroups(membership).Success);
            Assert.False(repository.RemoveUsersFromGroups(membership).Success);
        }

        [Fact]
        public void GroupIsNotRenamedToTheNameOfAnother()
        {
            var tenant = AddTenant("Tenant G");
            var repository = new GroupsRepository();
            Assert.True(repository.AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true } }).Success);
            var other = new Group { Name = "Auditors", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true };
            other.GroupId = int.Parse(repository.AddGroups(new List<Group> { other }).Result.ToString());

            other.Name = "Operators";

            Assert.False(repository.AddGroups(new List<Group> { other }).Success);
            Assert.Equal("Auditors", ((Group)repository.GetGroupById(other.GroupId).Result).Name);
        }

        [Fact]
        public void WrongPasswordsArrivingTogetherAreEachCounted()
        {
            new UserRepository().SetupUserForAzureRootAccount("guess@example.com", "Right-Passw0rd!");

            Parallel.For(0, 8, i => MeshDatabase.CheckUserAndLogin("guess@example.com", "wrong", AuthType.NormalAuthentication, 100, false, "00000000", out _));

            // Each failure is written after its call returns.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (MeshDatabase.GetUserAspAndInternalInfo("guess@example.com").AccessFailedCount < 8 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(8, MeshDatabase.GetUserAspAndInternalInfo("guess@example.com").AccessFailedCount);
        }

        [Fact]
        public void AccessTokenIsSavedRenewedAndAnUnknownOneIsNotRenewed()
        {
            var user = AddUser("carol", AddTenant("Tenant C").TenantId);
            var token = new JWToken
            {
                accessTokenHash = "hash-1",
                userId = user.UserId,
                cookie = "cookie-1",
                originalIssuedDate = DateTime.UtcNow,
                expirationDate = DateTime.UtcNow.AddHours(1),
                maxExpirationDate = DateTime.UtcNow.AddDays(1)
            };

            Assert.True(AccessTokenRepository.SaveUserToken(token));
            Assert.Equal(user.UserId, AccessTokenRepository.GetUserTokenByAjaxCookie("cookie-1").userId);
            var renewed = new JWToken { accessTokenHash = "hash-2", expirationDate = DateTime.UtcNow.AddHours(2) };
            Assert.True(AccessTokenRepository.UpdateUserToken(renewed, "hash-1"));
            Assert.True(AccessTokenRepository.CheckValidUserToken(AccessTokenRepository.GetUserTokenByHash("hash-2")));
            Assert.Null(AccessTokenRepository.GetUserTokenByHash("hash-1"));
            Assert.False(AccessTokenRepository.UpdateUserToken(renewed, "hash-unknown"));
        }
    }
}
