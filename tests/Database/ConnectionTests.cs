using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon;
using MeshWebCore.WebApi.Models.EntityData;
using Xunit;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The two ways the project reaches the database: DBCore's commands and the web API's Entity
    /// Framework model.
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
        public void TenantAddedByItsRepositoryIsReadThroughTheEntityModel()
        {
            var tenant = SecurityTests.AddTenant("Tenant E");

            using (var model = new EmaEntityDataModel())
            {
                Assert.Equal(tenant.TenantId, model.Tenants.Single(t => t.Name == "Tenant E").TenantId);
            }
        }
    }
}
