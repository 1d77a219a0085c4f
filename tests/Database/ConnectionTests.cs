using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Models.EntityData;
using Xunit;
using static MeshServersCommon.code.EmaUtils;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The ways the project reaches the database: DBCore's commands, their return value and
    /// counts, and the web API's Entity Framework model.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class ConnectionTests
    {
        [Fact]
        public async Task StoredProcedureRunsThroughDBCoreAndGivesItsReturnValue()
        {
            var command = new SqlCommand("[dbo].[usp_ServerSettings_SetMachineId]") { CommandType = CommandType.StoredProcedure };
            command.Parameters.AddWithValue("@MachineName", "ConnectionTests");

#pragma warning disable CS0618
            await DBCore.ExecuteNonQuerySafeEx(command);
#pragma warning restore CS0618

            Assert.Equal(0, command.Parameters["@ReturnValue"].Value);
            Assert.True(MeshSettings.GetSetting("ConnectionTests", 2, out _, out var serverId));
            Assert.NotEqual(0, serverId);
        }

        [Fact]
        public void ProfileUpdateCountsTheEndpointsRecordAndRefusesAnUnknownEndpoint()
        {
            var endpoint = new byte[32];
            endpoint[0] = 20;
            new EndpointAmtSetupRepository().InsertAmtSetupRecord(endpoint, new AmtProvisioningRecord { Pid = "ABCD-2020", State = AmtProvisioningKeyState.PendingPhase1, Profile = "P", UserId = Guid.NewGuid() });
            var unknown = new byte[32];
            unknown[0] = 21;

            Assert.True(MeshDatabase.UpdateAmtProvisioningProfileStringByEPId(endpoint, "Q", (short)MebxPasswordState.doNotSetMebxPassword));
            Assert.False(MeshDatabase.UpdateAmtProvisioningProfileStringByEPId(unknown, "Q", (short)MebxPasswordState.doNotSetMebxPassword));
        }

        [Fact]
        public void CommandRunsWhileAnEarlierReaderIsStillOpen()
        {
            SecurityTests.AddTenant("Tenant F");

            using (var reader = DBCore.ExecuteReaderSql("[Security].[Tenants_GetTenants]"))
            using (var table = DBCore.ExecuteDataTableSql("[Security].[Tenants_GetTenants]"))
            {
                Assert.True(reader.Read());
                Assert.NotEqual(0, table.Rows.Count);
            }
        }

        [Fact]
        public void RoleAddedByItsRepositoryIsReadThroughTheEntityModel()
        {
            var tenant = SecurityTests.AddTenant("Tenant E");
            Assert.True(new RolesRepository().AddRoles(new List<Role>
            {
                new Role { Name = "Auditors", Description = "", CreatedOn = DateTime.UtcNow, Valid = true, TenantId = tenant.TenantId, SysRoleId = 3 }
            }).Success);

            using (var model = new EmaEntityDataModel())
            {
                Assert.Equal((byte)3, model.Roles.Single(r => r.TenantId == tenant.TenantId).Sys_role_id);
            }
        }
    }
}
