using System;
using MeshServersCommon;
using MeshServersCommon.code.DB.Repositories;
using Xunit;

namespace Backend.Tests.Database
{
    [Collection(StandInDatabaseCollection.Name)]
    public class SettingsTests
    {
        [Fact]
        public void ServerRegistersOnceAndReadsTheSchemaVersion()
        {
            DBCore.ServerId = 0;
            var id = DBCore.ResetServerId();
            DBCore.ServerId = 0;

            Assert.NotEqual(0, id);
            Assert.Equal(id, DBCore.ResetServerId());
            Assert.True(DBCore.TestDatabaseConnection());
            Assert.Equal(8, DBCore.SchemaVersion);
        }

        [Fact]
        public void SettingIsWrittenReadBackAndOverwritten()
        {
            var repository = new ServerSettingRepository();

            repository.SetSetting("DatabaseTests", 1, "a=1", 5, DateTime.UtcNow);
            var first = repository.GetSetting("DatabaseTests", 1);
            repository.SetSetting("DatabaseTests", 1, "a=2", 6, DateTime.UtcNow);
            var second = repository.GetSetting("DatabaseTests", 1);

            Assert.Equal("a=1", first.Value);
            Assert.Equal(5, first.ValueInt);
            Assert.Equal("a=2", second.Value);
            Assert.Equal(6, second.ValueInt);
            Assert.Throws<ArgumentException>(() => repository.GetSetting("DatabaseTests", 2));
        }
    }
}
