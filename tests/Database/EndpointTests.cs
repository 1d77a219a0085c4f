using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using Xunit;
using static MeshServersCommon.code.DB.UDT.TableTypes;

namespace Backend.Tests.Database
{
    [Collection(StandInDatabaseCollection.Name)]
    public class EndpointTests
    {
        private static byte[] Id(byte first)
        {
            var id = new byte[32];
            id[0] = first;
            return id;
        }

        [Fact]
        public void EndpointGroupIsAddedOnceAndAGrantedGroupSeesIt()
        {
            var tenant = SecurityTests.AddTenant("Tenant D");
            var user = SecurityTests.AddUser("dave", tenant.TenantId);
            var groupId = int.Parse(new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Admins", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true, AccessRights = 7 } }).Result.ToString());
            new UserGroupsRepository().AddUsersToGroups(new Dictionary<int, List<Guid>> { { groupId, new List<Guid> { user.UserId } } });
            var meshes = new MeshRepository();
            var mesh = new MeshModel { MeshId = Id(1), MeshSerial = 1, MeshData = new byte[] { 1, 2, 3 }, Name = "Office" };
            var rights = new EndpointGroupRepository();

            Assert.True(meshes.AddMesh(mesh, user.UserId));
            Assert.Equal(new byte[] { 1, 2, 3 }, meshes.GetEndpointGroupBlock(mesh.MeshId));
            Assert.False(meshes.AddMesh(mesh, user.UserId));
            Assert.True(rights.AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { IntValue = groupId, BinaryValue = mesh.MeshId, Action = true } }, user.UserId).Success);
            var visible = (List<Mesh>)rights.GetEndpointGroupListByUserId(user.UserId).Result;
            Assert.Equal(7, visible.Single().AccessRights);
            Assert.False(rights.AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { IntValue = -1, BinaryValue = mesh.MeshId, Action = true } }, user.UserId).Success);
        }

        [Fact]
        public void AmtSetupRecordIsStoredFoundByEndpointAndMovesState()
        {
            var endpoint = Id(2);
            new EndpointAmtSetupRepository().InsertAmtSetupRecord(endpoint, new AmtProvisioningRecord { Pid = "ABCD-1234", State = AmtProvisioningKeyState.PendingPhase1, Profile = "P", UserId = Guid.NewGuid() });

            string pid = null;
            Assert.True(AMTProvision.GetAmtProvisioningRecord(ref pid, endpoint, out var state, out var profile, out _, out _));
            Assert.Equal(("ABCD1234", AmtProvisioningKeyState.PendingPhase1, "P"), (pid, state, profile));
            MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(endpoint, AmtProvisioningKeyState.Completed);
            pid = null;
            AMTProvision.GetAmtProvisioningRecord(ref pid, endpoint, out state, out _, out _, out _);
            Assert.Equal(AmtProvisioningKeyState.Completed, state);
            pid = null;
            Assert.False(AMTProvision.GetAmtProvisioningRecord(ref pid, Id(3), out _, out _, out _, out _));
        }

        [Fact]
        public async Task UsbrSessionIsCreatedUpdatedAndASecondOneForTheEndpointIsRefused()
        {
            var repository = new UsbrSessionRepository();
            var session = new UsbrSession { UsbrSessionId = Guid.NewGuid(), EndpointId = Id(4), UserId = Guid.NewGuid(), LastImrResult = "ok", UsbrImageIdIso = 1 };

            await repository.CreateUsbrSession(session);
            var read = await repository.GetUsbrSessionById(session.UsbrSessionId);
            var updated = await repository.UpdateUsbrSession(session.UsbrSessionId, true);

            Assert.Equal(1, read.UsbrImageIdIso);
            Assert.True(updated.IsIdle);
            session.UsbrSessionId = Guid.NewGuid();
            await Assert.ThrowsAsync<Exception>(() => repository.CreateUsbrSession(session));
        }

        /// <summary>
        /// The manageability server's reset at its start (Guid.Empty) ends every user's open
        /// session, and is reported done when there is none to end.
        /// </summary>
        [Fact]
        public async Task UsbrSessionResetAtStartEndsEveryUsersOpenSessions()
        {
            var repository = new UsbrSessionRepository();
            var session = new UsbrSession { UsbrSessionId = Guid.NewGuid(), EndpointId = Id(5), UserId = Guid.NewGuid(), LastImrResult = "ok", SessionState = Globals.UsbrSessionState.Connected };
            await repository.CreateUsbrSession(session);

            Assert.True(await repository.UpdateUsbrSessionStateToDisconnectedDueToError(Guid.Empty));
            Assert.Equal(Globals.UsbrSessionState.DisconnectedDueToError, (await repository.GetUsbrSessionById(session.UsbrSessionId)).SessionState);
            Assert.True(await repository.UpdateUsbrSessionStateToDisconnectedDueToError(Guid.Empty));
        }

        /// <summary>An endpoint group's automatic setup keeps the provisioning certificate it names in use.</summary>
        [Fact]
        public void ProvisioningCertificateOfAnAutoSetupIsNotDeleted()
        {
            var tenant = SecurityTests.AddTenant("Tenant Auto Setup");
            var mesh = new MeshModel { MeshId = Id(6), MeshSerial = 1, MeshData = new byte[] { 1 }, Name = "Auto" };
            Assert.True(new MeshRepository().AddMesh(mesh, SecurityTests.AddUser("auto", tenant.TenantId).UserId));
            new EndpointAmtSetupRepository().InsertAmtSetupRecord(mesh.MeshId, new AmtProvisioningRecord { Pid = "PKIXXXXX", State = AmtProvisioningKeyState.MeshPolicy, Profile = "MA=1\rAP=\rACH=AB12\rDNX=", UserId = Guid.Empty });
            var chains = new Dictionary<string, Dictionary<string, string>> { { "Provisioning", new Dictionary<string, string> { { "leaf", "AB12" } } } };

            Assert.Equal(DeleteStatusEnum.NotDeletedProvisioned, new CertificateManager().DeleteCertificatesAndChain("Provisioning", chains, null, tenant.TenantId));
        }
    }
}
