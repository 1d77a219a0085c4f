extern alias agent;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Database;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Xunit;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using AgentCertificates = agent::MeshAgent.AgentCertificates;
using AgentProgram = agent::MeshAgent.Program;
using EndpointGroupRepository = MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository;
using EndpointRepository = MeshServersCommon.code.DB.Repositories.EndpointRepository;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using ManagementInterfaces = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.ManagementInterfaces;
using Power = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.Power;

namespace Backend.Tests.MeshManageabilityServer
{
    /// <summary>
    /// Storage redirection as the Web API asks for it: "UsbrStart" and "UsbrStop" over the servers' bus to
    /// the manageability server, started as its program beside the swarm server's (both reading the stand-in
    /// database from their settings file, with the settings step's settings); its automatic setup gives a device stand-in CIRA,
    /// and its session reaches the device over CIRA through the native redirection library's stand-in.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class UsbrSessionTests : IClassFixture<SettingsStep>
    {
        private const string User = "admin", Password = "P@ssw0rd-Amt1";

        private static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 240 && !done(); i++) Thread.Sleep(500);
            return done();
        }

        [Fact]
        public async Task SessionStartedAsUsbrStartIsListedAndStops()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln"))) dir = dir.Parent;
            MeshSettings.GetSecureSetting("ManageabilityServer", 1, out string text, out _);
            string root = Regex.Match(text, @"(?m)^usbrImagesRootDirectory=([^\r\n]*)").Groups[1].Value;
            MeshSettings.GetSecureSetting("SwarmServer", 1, out text, out _);
            // The swarm server's agent port: its setting, else its default.
            var portSetting = Regex.Match(text, @"(?m)^port=(\d+)");
            int port = portSetting.Success ? int.Parse(portSetting.Groups[1].Value) : 8080;
            // The settings file that DBCore reads under %SystemDrive%, as the programs find it.
            string drive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), settings = drive + @"\Program Files (x86)\Intel\Platform Manager\Runtime\MeshSettings";
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "settings.txt"), "db=" + DBCore.GetDbConnectionString());
            var servers = new[] { "007_MeshServer/bin/Debug/net48/MeshServer.exe", "004_MeshManageabilityServer/bin/Debug/net48/MeshManageabilityServer.exe" }.Select(program =>
            {
                var info = new ProcessStartInfo("xvfb-run", $"-a mono \"{Path.Combine(dir.FullName, program)}\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.Combine(dir.FullName, program)) };
                info.EnvironmentVariables["SystemDrive"] = drive;
                info.EnvironmentVariables.Remove("MONO_IOMAP");
                return Process.Start(info);
            }).ToList();
            var random = new Random();
            string address = "127." + random.Next(1, 255) + "." + random.Next(1, 255) + "." + random.Next(2, 255);
            var device = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir.FullName, "stubs", "AmtDevice", "bin", "Debug", "net48", "AmtDevice.exe")}\" -address:{address} -user:{User} -password:{Password} -mps:127.0.0.1:{port}") { UseShellExecute = false, RedirectStandardOutput = true });
            var printed = new ConcurrentQueue<string>();
            device.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Enqueue(e.Data); };
            device.BeginOutputReadLine();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            var agentCertificates = new AgentCertificates(file, "PC-U");
            File.Delete(file);
            Guid tenantId = Guid.Empty;
            try
            {
                // An endpoint of a tenant's endpoint group, as its agent's node block registers it.
                var tenant = SecurityTests.AddTenant("Tenant " + Guid.NewGuid());
                tenantId = tenant.TenantId;
                var user = SecurityTests.AddUser(Guid.NewGuid() + "@example.com", tenant.TenantId);
                var groupId = int.Parse(new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true, AccessRights = 7 } }).Result.ToString());
                new UserGroupsRepository().AddUsersToGroups(new Dictionary<int, List<Guid>> { { groupId, new List<Guid> { user.UserId } } });
                var meshId = MeshUtils.GetRandomBytes(32);
                Assert.True(new MeshRepository().AddMesh(new MeshModel { MeshId = meshId, MeshSerial = 1, MeshData = new byte[] { 1 }, Name = "Lab" }, user.UserId));
                Assert.True(new EndpointGroupRepository().AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { IntValue = groupId, BinaryValue = meshId, Action = true } }, user.UserId).Success);
                byte[] nodeId = MeshUtils.GetKeyHash(agentCertificates.Node);
                // The swarm server's program takes a while to listen, and drops an agent that comes before its message
                // bus is made (SendAgentConnectBlastMessage): the agent connects again until the server asks it for its state.
                bool taken = false;
                for (int i = 0; !taken; i++)
                {
                    try
                    {
                        using (var agent = new TcpClient())
                        {
                            await agent.ConnectAsync(IPAddress.Loopback, port);
                            var tls = new SslStream(agent.GetStream(), false, (sender, cert, chain, errors) => true);
                            await tls.AuthenticateAsClientAsync("localhost", new X509CertificateCollection { agentCertificates.Tls }, SslProtocols.Tls12, false);
                            foreach (var block in new[] { AgentProgram.Block((int)ProtocolBlocks.PROXY, new byte[0]), AgentProgram.Block((int)ProtocolBlocks.NODEINFO, AgentProgram.NodeBlock(agentCertificates.Node, meshId, "PC-U", "Linux", 0, null, null)) })
                            {
                                await tls.WriteAsync(block, 0, block.Length);
                            }
                            tls.ReadTimeout = 60000;
                            taken = tls.Read(new byte[4], 0, 4) > 0;
                            if (taken) Assert.True(WaitFor(() => new EndpointRepository().GetTenantFromEndpoint(nodeId).Result == tenant.TenantId));
                        }
                    }
                    catch (Exception e) when ((e is IOException || e is SocketException) && i < 120) { }
                    if (!taken) await Task.Delay(500);
                }

                // Its Intel AMT set up by the program's automatic actions with the tenant's profile (TLS, CIRA):
                // the device connects to the MPS while the setup goes on, and the session starts once it has completed.
                var profile = new AMTProfile { TenantId = tenant.TenantId, Name = "Lab", TlsAuthType = Globals.AmtTlsSetup.TlsNoAuth, FqdnSettings = new FQDNSettings(), IpSettings = new IPSettings(), ManagementInterfacesSettings = new ManagementInterfaces(), WiFiConnectionSettings = new WiFiConnection(), CIRASettings = new CIRASettings { CIRATunnel = true, AlwaysUseCira = true }, PowerPackageSettings = new Power { PowerActiveOn = PowerPackageActiveState.AlwaysOnInAc, PowerStateIdleTimeoutInMinutes = 30 } };
                var profileId = (int)new AMTProfileRepository().AddUpdateAMTProfile(profile, user.UserId).Result;
                var setups = new EndpointAmtSetupRepository();
                setups.InsertAmtSetupRecord(nodeId, new AmtProvisioningRecord { Pid = "ABCD-1234", State = AmtProvisioningKeyState.PendingPhase2, Profile = "AU=" + User + "\rAP=" + new AesGcmEncryption().Encrypt(Password, AesGcmKey.Key.gcmkey), UserId = user.UserId, HelloAddress = address + ":16993", ProfileId = profileId });
                Assert.True(WaitFor(() => printed.Any(l => l.StartsWith("CIRA port 16994 forwarded"))), string.Join("\n", printed));
                Assert.True(WaitFor(() => setups.GetAmtSetupRecord(nodeId, null).State == AmtProvisioningKeyState.Completed), string.Join("\n", printed));

                // An ISO image of the tenant, as the API's upload keeps it.
                Directory.CreateDirectory(Path.Combine(root, tenant.TenantId.ToString()));
                File.WriteAllBytes(Path.Combine(root, tenant.TenantId.ToString(), "boot.iso"), MeshUtils.GetRandomBytes(5000));
                var image = await new UsbrManagementRepository(new DBCoreWrapper()).RegisterAsync(new UsbrImageMetadata { FileName = "boot.iso", FileDescription = "Boot", FileBytes = 5000, FileHash = new byte[32], TenantId = tenant.TenantId });

                // The API's start and stop signals, sent again until the bus has connected and the server has the session.
                typeof(WebApiConfig).GetMethod("InitializeMessageManager", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                var bus = new UsbrSessionWebApiRepository(new EmaUtils());
                var sessions = new UsbrSessionRepository();
                var sessionId = Guid.NewGuid();
                var start = new UsbrStartData { UsbrSessionId = sessionId, EndpointId = nodeId, UserId = user.UserId, StartMode = 2, UsbrImageIsoId = image.UsbrImageId, UsbrImageImgId = 0 };
                Assert.True(WaitFor(() => WebApiGlobalConfiguration.Singleton.MessageManager != null));
                Assert.True(WaitFor(() =>
                {
                    if (sessions.GetUsbrSessionById(sessionId).Result == null) bus.SendUsbrStartSessionSignal(start);
                    return sessions.GetUsbrSession().Result.Any(s => s.UsbrSessionId == sessionId && s.SessionState == Globals.UsbrSessionState.Connected && s.StartTime != null);
                }), string.Join("\n", printed));
                Assert.True(WaitFor(() => printed.Contains("IDER session opened for " + User + ": floppy image 0 bytes, CD image 5000 bytes")), string.Join("\n", printed));

                bus.SendUsbrStopSessionSignal(new UsbrStopData { UsbrSessionId = sessionId, UserId = user.UserId });
                Assert.True(WaitFor(() => sessions.GetUsbrSessionById(sessionId).Result.SessionState == Globals.UsbrSessionState.DisconnectedByUser));
                Assert.True(WaitFor(() => printed.Contains("IDER session closed")), string.Join("\n", printed));
            }
            finally
            {
                WebApiGlobalConfiguration.Singleton.MessageManager?.Stop();
                // The program and its X server, so that xvfb-run cleans up after them (again while xvfb-run is still
                // starting them).
                foreach (var server in servers)
                {
                    for (int i = 0; i < 40 && !server.HasExited; i++)
                    {
                        Process.Start("pkill", "-TERM -P " + server.Id).WaitForExit();
                        server.WaitForExit(500);
                    }
                }
                if (!device.HasExited) device.Kill();
                if (Directory.Exists(Path.Combine(root, tenantId.ToString()))) Directory.Delete(Path.Combine(root, tenantId.ToString()), true);
                Directory.Delete(settings, true);
            }
        }
    }
}
