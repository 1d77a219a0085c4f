using System;
using System.Security.Claims;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class CallerInfoHelperTests
    {
        private readonly FakeUserManagerWrapper _users = new FakeUserManagerWrapper();
        private readonly Guid _userId = Guid.NewGuid();
        private readonly Guid _tenantId = Guid.NewGuid();

        public CallerInfoHelperTests()
        {
            _users.Users[_userId] = new User { UserId = _userId, Name = "ta@example.com", TenantId = _tenantId, Valid = true };
        }

        [Fact]
        public void CallerTakesTheSystemRoleOfItsRole()
        {
            _users.Roles[_userId] = new Role { RoleId = 17, SysRoleId = (int)RolesRepository.RoleEnum.TenantAdministrator };
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, _userId.ToString()) }, "Bearer");

            CallerUserInfo caller = new CallerInfoHelper(_users).GetCallerUserInfo(identity);

            Assert.Equal(_userId, caller.userId);
            Assert.Equal("ta@example.com", caller.userName);
            Assert.Equal(_tenantId, caller.tenantId);
            Assert.Equal(RolesRepository.RoleEnum.TenantAdministrator, caller.role);
        }

        [Fact]
        public void RoleWithoutSystemRoleOrNoRoleGivesNone()
        {
            var helper = new CallerInfoHelper(_users);
            Assert.Equal(RolesRepository.RoleEnum.None, helper.GetCallerUserInfo(_userId).role);

            _users.Roles[_userId] = new Role { RoleId = 17, SysRoleId = null };
            Assert.Equal(RolesRepository.RoleEnum.None, helper.GetCallerUserInfo(_userId).role);
        }

        [Fact]
        public void UnknownUserOrIdentityWithoutUserIdGivesNoCaller()
        {
            var helper = new CallerInfoHelper(_users);
            Assert.Null(helper.GetCallerUserInfo(Guid.NewGuid()));
            Assert.Null(helper.GetCallerUserInfo(new ClaimsIdentity()));
            Assert.Null(helper.GetCallerUserInfo(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "not-a-guid") }, "Bearer")));
        }
    }
}
