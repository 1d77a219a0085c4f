using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Backend.Tests.Database;
using Intel.Manageability.WSManagement;
using ManageabilityStack;
using ManageabilityStack.AmtRemoteControl;
using MeshInterface;
using MeshManageabilityServer.code.WsMan;
using MeshServer;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using Xunit;

namespace Backend.Tests.MeshServer
{
    [Collection(StandInDatabaseCollection.Name)]
    public class CiraTests : IClassFixture<SwarmServerHost>
    {
        private const string User = "admin", Password = "P@ssw0rd-Amt1";
        private readonly CentralServer _server;

        public CiraTests(SwarmServerHost host)
        {
            _server = host.Server;
        }

        [Fact]
        public void DeviceWithItsCiraCertificateConnectsToTheMpsWithItsUuid()
        {
            var uuid = Guid.NewGuid();
            var nodeId = MeshUtils.GetRandomBytes(32);
            WithCiraDevice(uuid, nodeId, printed =>
            {
                MeshAmt amt = null;
                for (int i = 0; i < 60 && (amt = _server.GetMeshAmt(nodeId)) == null; i++) Thread.Sleep(500);
                Assert.NotNull(amt);
                for (int i = 0; i < 20 && amt.SystemId == Guid.Empty; i++) Thread.Sleep(500);
                Assert.Equal(uuid, amt.SystemId);
            });
        }

        [Fact]
        public void PlatformEraseStartOfTheWebApiSetsTheDeviceBootOverCiraAndPowerCyclesIt()
        {
            var nodeId = MeshUtils.GetRandomBytes(32);
            WithRoutedCiraDevice(nodeId, printed =>
            {
                var status = new RemoteEraseManager().StartPlatformErase(new CallerUserInfo { userId = Guid.NewGuid(), userName = User },
                    MeshUtils.BytesToHex(nodeId), new PlatformErase { TpmClear = true, ClearBiosNvmVars = true });

                Assert.Equal(RemoteEraseStatus.Success, status);
                Assert.Contains(printed, l => l.Contains("PlatformErase false -> true"));
                Assert.Contains(printed, l => l.Contains("BOOT PARAMETER 1: " + 0x02000040));
                Assert.Contains(printed, l => l.Contains("POWER 2 -> 2 (asked 9)"));
            });
        }

        [Fact]
        public void SingleRoutesOfTheWebApiReadAndTurnOffTheDeviceOverCiraAndCloseItsChannels()
        {
            var nodeId = MeshUtils.GetRandomBytes(32);
            WithRoutedCiraDevice(nodeId, printed =>
            {
                string endpointId = MeshUtils.BytesToHex(nodeId);
                var power = new PowerManager();
                Assert.Equal((int)AgentPowerStates.PowerOn, power.GetAmtPowerState(endpointId, Guid.NewGuid(), User));
                Assert.Equal(AmtPowerStatesResultCode.SUCCESSFUL, power.ChangePowerState(new CallerUserInfo { userId = Guid.NewGuid(), userName = User },
                    endpointId, nodeId, MeshPowerCommands.PowerOffHard, AmtPowerStates.PowerOffHard));
                Assert.Equal((int)AgentPowerStates.PowerOff, power.GetAmtPowerState(endpointId, Guid.NewGuid(), User));

                // Each route's mini router closes its relay once done, and the swarm server the device's channel.
                Func<string, int> channels = state => printed.Count(l => Regex.IsMatch(l, @"^CIRA channel \d+ " + state));
                for (int i = 0; i < 20 && channels("closed") < channels("open"); i++) Thread.Sleep(500);
                Assert.Equal(channels("open"), channels("closed"));
            });
        }

        [Fact]
        public void AlarmClockRouteAddsAOneTimeAlarmWithoutAnIntervalOverCira()
        {
            var nodeId = MeshUtils.GetRandomBytes(32);
            WithRoutedCiraDevice(nodeId, printed =>
            {
                string endpointId = MeshUtils.BytesToHex(nodeId);
                var alarms = new AlarmClockManager();
                Assert.Equal(Endpoint.EndpointOpStatus.Success, alarms.PostAlarmClock(Guid.NewGuid(), User, endpointId,
                    new AmtAlarmClock { Name = "Once", StartTime = new DateTime(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc), DeleteOnCompletion = true }));

                Assert.Contains(printed, l => l.Contains("ALARM Once at 2030-01-01T08:00:00Z, every (once)"));
                var alarm = Assert.Single(alarms.GetAlarmClocks(Guid.NewGuid(), User, endpointId).Item2);
                Assert.Equal("Once", alarm.Name);
                Assert.Null(alarm.Interval);
            });
        }

        [Fact]
        public void AnEventChannelThatTheDeviceOpensIsClosedByItsOwnChannelIdOnceTheEventIsIn()
        {
            // The server's side of a device connection, with the messages it sends written to its dump file.
            var amt = (MeshAmt)FormatterServices.GetUninitializedObject(typeof(MeshAmt));
            var endpoints = new Hashtable();
            foreach (var set in new[] { Tuple.Create("EventEndpoints", (object)endpoints), Tuple.Create("NextBindIdLock", new object()), Tuple.Create("HttpOkResponse", (object)new byte[0]) })
                typeof(MeshAmt).GetField(set.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(amt, set.Item2);
            string dump = Path.GetTempFileName();
            amt.DumpFile = new FileStream(dump, FileMode.Create);
            var process = typeof(MeshAmt).GetMethod("ProcessCommand", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<object, byte[]> field = f => f is int n ? BitConverter.GetBytes(IPAddress.HostToNetworkOrder(n)) : BitConverter.GetBytes(IPAddress.HostToNetworkOrder(((string)f).Length)).Concat(Encoding.UTF8.GetBytes((string)f)).ToArray();
            Func<byte, object[], byte[]> message = (command, fields) => new[] { command }.Concat(fields.SelectMany(field)).ToArray();
            try
            {
                // The device opens channel 7 and sends a complete event on it.
                byte[] open = message(90, new object[] { "direct-tcpip", 7, 2048, 2048, "server", 16993, "device", 5000 });
                process.Invoke(amt, new object[] { open, 0, open.Length });
                byte[] data = message(94, new object[] { endpoints.Keys.Cast<int>().Single(), "POST /event HTTP/1.1\r\nContent-Length: 0\r\n\r\n" });
                process.Invoke(amt, new object[] { data, 0, data.Length });
                amt.DumpFile.Close();
                Assert.Contains("CHANNEL_CLOSE / channelid=7\r\n", File.ReadAllText(dump));
            }
            finally
            {
                File.Delete(dump);
            }
        }

        // The device over CIRA as the Web API's single routes find it: the endpoint's setup record with the
        // device's admin account, the CRL as the site's start sets it (WebApiConfig) and the root that the
        // WS-Man client checks the mini router's certificate against, which it loads once per process (a
        // class before this one, the manageability tests', loaded the root of its own settings step); the
        // check runs once the device has forwarded its ports.
        private void WithRoutedCiraDevice(byte[] nodeId, Action<ConcurrentQueue<string>> check)
        {
            var setup = new EndpointAmtSetupRepository();
            setup.InsertAmtSetupRecord(nodeId, new AmtProvisioningRecord { Pid = "ABCD-1234", State = AmtProvisioningKeyState.Completed,
                Profile = "AU=" + User + "\rAP=" + new AesGcmEncryption().Encrypt(Password, AesGcmKey.Key.gcmkey) });
            WebApiGlobalConfiguration.Singleton.CRL = global::MeshServersCommon.MeshDatabase.GetCrl();
            typeof(DotNetWSManClient).GetField("_mtlsRootCertificate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MeshSettings().GetEmaRootCert());
            try
            {
                WithCiraDevice(Guid.NewGuid(), nodeId, printed =>
                {
                    for (int i = 0; i < 60 && !printed.Contains("CIRA port 16992 forwarded"); i++) Thread.Sleep(500);
                    check(printed);
                });
            }
            finally
            {
                WebApiGlobalConfiguration.Singleton.CRL = null;
                setup.DeleteAmtSetupRecord(nodeId);
            }
        }

        // A device stand-in on an address of its own, given what the manageability server's CIRA setup
        // gives the device and the database, so that it connects to the swarm server's MPS; the check
        // gets the lines it prints.
        private void WithCiraDevice(Guid uuid, byte[] nodeId, Action<ConcurrentQueue<string>> check)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln"))) dir = dir.Parent;
            var random = new Random();
            string address = "127." + random.Next(1, 255) + "." + random.Next(1, 255) + "." + random.Next(2, 255);
            var device = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir.FullName, "stubs", "AmtDevice", "bin", "Debug", "net48", "AmtDevice.exe")}\" -address:{address} -user:{User} -password:{Password} -uuid:{uuid} -mps:127.0.0.1:{_server.Port}") { UseShellExecute = false, RedirectStandardOutput = true });
            var printed = new ConcurrentQueue<string>();
            device.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Enqueue(e.Data); };
            device.BeginOutputReadLine();
            try
            {
                for (int i = 0; i < 100 && !printed.Any(l => l.StartsWith("Device ")); i++) Thread.Sleep(100);
                var system = new AmtSystem(address, 16992, 16992, User, Password, false, null, nodeId);
                system.Connect();
                for (int i = 0; i < 100 && system.State == AmtSystemObjState.Connecting; i++) Thread.Sleep(100);
                var certificates = new CertificateOperations();
                var root = certificates.CreateSelfSignedCertificate(new CertificateOperations.CertificateCreationProperties { CommonName = "CIRA Root Certificate", OrgName = "CIRA Root Certificate", OrgUnitName = string.Empty, CountryCode = "US", SigAlg = CertificateOperations.SignatureAlgorithm.SHA256, KeyStorageFlags = X509KeyStorageFlags.Exportable, KeySize = 2048 });
                var leaf = certificates.IssueSignedCertificate(root, "CIRA Certificate", null, "Intel(R) Client Setup Certificate", "US", 2048, CertificateOperations.IssueCertType.Generic, CertificateOperations.SignatureAlgorithm.SHA256);
                new global::MeshManageabilityServer.code.MeshDatabase().AddAmtCertMap(MeshUtils.GetKeyHash(leaf), nodeId);
                var tlsAndCerts = new WsManWrapperForTlsAndCerts(system);
                tlsAndCerts.CertStoreAddTrustedRootCertificate(root);
                Assert.Equal(AmtCallStatus.SUCCESS, tlsAndCerts.CertStoreAddCertificate(leaf, certificates.GetPkcs1PrivateKeyFromCertificate(leaf), out _, out _));
                Assert.Equal(AmtCallStatus.SUCCESS, new WsManWrapperForCira(system).EnableUserInitiatedInterface(1, true));

                check(printed);
            }
            finally
            {
                if (!device.HasExited) device.Kill();
            }
        }
    }
}
