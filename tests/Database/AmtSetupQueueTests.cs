using System;
using System.Diagnostics;
using System.IO;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using Xunit;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The settings step on the database tests' stand-in, for the key that seals the admin passwords
    /// of setup records; its settings and certificates are taken out again after.
    /// </summary>
    public class SettingsStep : IDisposable
    {
        public SettingsStep()
        {
            Run(string.Empty);
        }

        public void Dispose()
        {
            foreach (var name in new[] { "SharedServerSettings", "SwarmServer", "AjaxServer", "ManageabilityServer", "RecoveryServer", "WebServer" })
            {
                MeshSettings.DeleteSetting(name, 1);
            }
            Run("remove");
        }

        private static void Run(string argument)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh"))) dir = dir.Parent;
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh") + "\" " + argument) { UseShellExecute = false };
            info.EnvironmentVariables["SQLSERVER_PORT"] = "14341";
            info.EnvironmentVariables["SQLSERVER_STATE"] = Path.Combine(Path.GetTempPath(), "database-tests");
            using (var process = Process.Start(info)) process.WaitForExit();
        }
    }

    [Collection(StandInDatabaseCollection.Name)]
    public class AmtSetupQueueTests : IClassFixture<SettingsStep>
    {
        // The manageability server logs in to Intel AMT with the record's admin password: a due record
        // without one is not taken and goes behind the others, so the next due record is.
        [Fact]
        public void NextSetupHasAnAdminPasswordAndOneWithoutDoesNotHoldTheQueue()
        {
            var repository = new EndpointAmtSetupRepository();
            byte[] withoutPassword = MeshUtils.GetRandomBytes(32), withPassword = MeshUtils.GetRandomBytes(32);
            repository.InsertAmtSetupRecord(withoutPassword, new AmtProvisioningRecord { Pid = "AAAA-0001", State = AmtProvisioningKeyState.PendingPhase2, Profile = "MA=1\rAP=", UserId = Guid.Empty });
            repository.InsertAmtSetupRecord(withPassword, new AmtProvisioningRecord { Pid = "AAAA-0002", State = AmtProvisioningKeyState.PendingPhase2, Profile = "MA=1\rAP=" + new AesGcmEncryption().Encrypt("P@ssw0rd-1"), UserId = Guid.Empty, HelloAddress = "127.0.0.4:16992" });

            Assert.False(repository.GetNextSetupAction(out _, out _, out _, 5, AmtProvisioningKeyState.PendingPhase2));
            Assert.True(repository.GetNextSetupAction(out var record, out var helloIp, out _, 5, AmtProvisioningKeyState.PendingPhase2));
            Assert.Equal(withPassword, record.NodeId);
            Assert.Equal(("AAAA-0002", "admin", "P@ssw0rd-1"), (record.Pid, record.Credentials.UserName, record.Credentials.Password));
            Assert.Equal("127.0.0.4:16992", helloIp.ToString());
            repository.DeleteAmtSetupRecord(withoutPassword);
            repository.DeleteAmtSetupRecord(withPassword);
        }
    }
}
