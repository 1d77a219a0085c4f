using System;
using System.Net;
using MeshServersCommon.code;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.TcpStack;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using Xunit;

namespace Backend.Tests.MeshServersCommon
{
    public class RulesTests
    {
        private static Role RoleOf(RolesRepository.RoleEnum role, Guid tenant)
        {
            return new Role { SysRoleId = (int)role, TenantId = tenant };
        }

        [Fact]
        public void UserManagementFollowsRolePriority()
        {
            var tenant = Guid.NewGuid();
            var admin = new User { UserId = Guid.NewGuid(), TenantId = tenant };
            var other = new User { UserId = Guid.NewGuid(), TenantId = tenant };
            var read = AllowedActionsRepository.AllowedActionsEnum.Read;
            var update = AllowedActionsRepository.AllowedActionsEnum.Update;
            var tenantAdmin = RoleOf(RolesRepository.RoleEnum.TenantAdministrator, tenant);
            var globalAdmin = RoleOf(RolesRepository.RoleEnum.GlobalAdministrator, tenant);
            var groupsUser = RoleOf(RolesRepository.RoleEnum.EndpointGroupsUser, tenant);

            Assert.True(UserManager.CheckUserManagementPermissions(admin, tenantAdmin, other, groupsUser, update));
            Assert.False(UserManager.CheckUserManagementPermissions(admin, tenantAdmin, other, globalAdmin, update));
            Assert.False(UserManager.CheckUserManagementPermissions(admin, tenantAdmin, other, globalAdmin, read));
            Assert.False(UserManager.CheckUserManagementPermissions(other, groupsUser, admin, tenantAdmin, update));
            Assert.True(UserManager.CheckUserManagementPermissions(other, groupsUser, admin, groupsUser, read));
            Assert.False(UserManager.CheckUserManagementPermissions(admin, tenantAdmin, new User { UserId = Guid.NewGuid(), TenantId = Guid.NewGuid() }, groupsUser, read));
        }

        [Fact]
        public void RootCallerManagesOnlyUsersOfItsRoleOrBelow()
        {
            var rootTenantAdmin = new User { UserId = Guid.NewGuid() };
            var rootAdmin = new User { UserId = Guid.NewGuid() };
            var tenantAdmin = new Role { SysRoleId = (int)RolesRepository.RoleEnum.TenantAdministrator };
            var globalAdmin = new Role { SysRoleId = (int)RolesRepository.RoleEnum.GlobalAdministrator };
            var groupsUser = RoleOf(RolesRepository.RoleEnum.EndpointGroupsUser, Guid.NewGuid());

            Assert.False(UserManager.CheckUserManagementPermissions(rootTenantAdmin, tenantAdmin, null, globalAdmin, AllowedActionsRepository.AllowedActionsEnum.Create));
            Assert.False(UserManager.CheckUserManagementPermissions(rootTenantAdmin, tenantAdmin, rootAdmin, globalAdmin, AllowedActionsRepository.AllowedActionsEnum.Update));
            Assert.False(UserManager.CheckUserManagementPermissions(rootTenantAdmin, tenantAdmin, rootAdmin, globalAdmin, AllowedActionsRepository.AllowedActionsEnum.Delete));
            Assert.True(UserManager.CheckUserManagementPermissions(rootTenantAdmin, tenantAdmin, null, groupsUser, AllowedActionsRepository.AllowedActionsEnum.Create));
            Assert.True(UserManager.CheckUserManagementPermissions(rootAdmin, globalAdmin, null, globalAdmin, AllowedActionsRepository.AllowedActionsEnum.Create));
            Assert.True(UserManager.CheckUserManagementPermissions(rootAdmin, globalAdmin, rootTenantAdmin, tenantAdmin, AllowedActionsRepository.AllowedActionsEnum.Delete));
        }

        [Fact]
        public void ProfileRefusesWiFiInSleepWithPowerOnlyInS0()
        {
            var profile = new AMTProfile
            {
                PowerPackageSettings = new Power { PowerActiveOn = PowerPackageActiveState.OnInS0 },
                WiFiConnectionSettings = new WiFiConnection { WiFiEnabledInPowerState = WiFiConnection.WirelessEnabledInPowerState.S0_S5 }
            };

            Assert.False(profile.Validate().Success);
            profile.PowerPackageSettings = new Power { PowerActiveOn = PowerPackageActiveState.AlwaysOnInAc };
            Assert.True(profile.Validate().Success);
        }

        [Fact]
        public void ProfileWithoutSomeSettingsIsReadBackAndCleared()
        {
            var profile = new AMTProfile { Name = "Lab", WiFiConnectionSettings = new WiFiConnection() };
            var copy = (AMTProfile)CommonUtils.JSONDeserializeObject(profile, MeshWebCore.DataAccess.SerializeUtils.JSONSeliazeObject(profile));
            Assert.Equal("Lab", copy.Name);
            Assert.Null(copy.PowerPackageSettings);
            copy.WiFiConnectionSettings = null;
            Assert.Null(copy.WiFiConnectionSettings);
        }

        [Fact]
        public void RedirectionStateFollowsSolAndIder()
        {
            var settings = new ManagementInterfaces { SOLEnabled = false, IDEREnabled = false };
            Assert.Equal(AMT_RedirectionService_SOLStates.Disabled, settings.RedirectionServiceState);
            settings.IDEREnabled = true;
            Assert.Equal(AMT_RedirectionService_SOLStates.IderOnSolOff, settings.RedirectionServiceState);
        }

        [Fact]
        public void DomainAndSubnetHelpers()
        {
            var directory = new ActiveDirectoryService();

            Assert.Equal("corp.example.com", directory.GetDomainFromDistinguishedName("CN=pc1,OU=Lab,DC=corp,DC=example,DC=com"));
            Assert.Equal(string.Empty, directory.GetDomainFromDistinguishedName("CN=pc1,OU=Lab"));
            Assert.Equal(IPAddress.Parse("10.1.2.255"), IPAddress.Parse("10.1.2.3").GetBroadcastAddress(24));
            Assert.Equal(IPAddress.Parse("10.1.2.254"), IPAddress.Parse("10.1.2.3").GetLastUsableAddress(24));
        }

        [Fact]
        public void FrameWithEmptyMessageCompletesInItsChunk()
        {
            // The keep-alive frame: label "a" and an empty message, received in one read.
            var capsule = new MessageCapsule();
            capsule.ParseMessageByChunks(new MessageCapsule("a", new byte[0]).CodedMessage);

            Assert.Equal(MessageCapsule.MessageState.Complete, capsule.State);
            Assert.Equal("a", capsule.Label);
            Assert.Empty(capsule.Message);
        }
    }
}
