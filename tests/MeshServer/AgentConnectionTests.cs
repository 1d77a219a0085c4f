extern alias agent;
using System;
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
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Database;
using MeshInterface;
using MeshServer;
using MeshServersCommon;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi;
using Xunit;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using EndpointGroupRepository = MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository;
using EndpointRepository = MeshWebCore.WebApi.Models.Repositories.EndpointRepository;
using AgentCertificates = agent::MeshAgent.AgentCertificates;
using AgentProgram = agent::MeshAgent.Program;

namespace Backend.Tests.MeshServer
{
    /// <summary>
    /// The swarm server as its program starts it (CentralServer on the stand-in database, with the
    /// settings step's settings), on free agent and admin ports.
    /// </summary>
    public class SwarmServerHost : IDisposable
    {
        private readonly string _settingsScript;

        public CentralServer Server { get; }

        public SwarmServerHost()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh"))) dir = dir.Parent;
            _settingsScript = Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh");
            Run(string.Empty);
            MeshSettings.GetSecureSetting("SwarmServer", 1, out string text, out _);
            int adminPort = TestPorts.FreePort();
            MeshSettings.SetSecureSetting("SwarmServer", 1, Regex.Replace(Regex.Replace(text, @"(?m)^port=\d+", "port=" + TestPorts.FreePort()), @"(?m)^adminport=\d+", "adminport=" + adminPort), 0);
            // The Web API's routes to a device find the swarm server at its admin port in this list.
            MeshSettings.GetSecureSetting("ManageabilityServer", 1, out text, out _);
            MeshSettings.SetSecureSetting("ManageabilityServer", 1, Regex.Replace(text, @"(?m)^swarmserver1=[^\r\n]*", "swarmserver1=127.0.0.1:" + adminPort), 0);
            // The machine's server id, which its program's window takes before it makes the server.
            DBCore.ResetServerId();
            Server = new CentralServer(null, null);
        }

        public void Dispose()
        {
            Server.Close(false);
            Server.Dispose();
            // The servers' settings and the server id go again, as the other database tests find the database.
            DBCore.ServerId = 0;
            foreach (var name in new[] { "SharedServerSettings", "SwarmServer", "AjaxServer", "ManageabilityServer", "RecoveryServer", "WebServer" })
            {
                MeshSettings.DeleteSetting(name, 1);
            }
            Run("remove");
        }

        private void Run(string argument)
        {
            var info = new ProcessStartInfo("bash", "\"" + _settingsScript + "\" " + argument) { UseShellExecute = false };
            // The database tests' stand-in (StandInDatabase).
            info.EnvironmentVariables["SQLSERVER_PORT"] = "14341";
            info.EnvironmentVariables["SQLSERVER_STATE"] = Path.Combine(Path.GetTempPath(), "database-tests");
            using (var process = Process.Start(info)) process.WaitForExit();
        }
    }

    [Collection(StandInDatabaseCollection.Name)]
    public class AgentConnectionTests : IClassFixture<SwarmServerHost>
    {
        // The agent stand-in's node certificate (with its key) and its TLS certificate issued by it.
        private static readonly X509Certificate2 Node, Tls;
        private static readonly string NodeIdHex;
        private readonly CentralServer _server;

        static AgentConnectionTests()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            var certificates = new AgentCertificates(file, "PC-T");
            File.Delete(file);
            Node = certificates.Node;
            Tls = certificates.Tls;
            NodeIdHex = MeshUtils.BytesToHex(MeshUtils.GetKeyHash(Node));
        }

        public AgentConnectionTests(SwarmServerHost host)
        {
            _server = host.Server;
        }

        // An endpoint group and a user whose user group has rights on it.
        private static byte[] EndpointGroup(out Guid userId)
        {
            var tenant = SecurityTests.AddTenant("Tenant " + Guid.NewGuid());
            var user = SecurityTests.AddUser(Guid.NewGuid() + "@example.com", tenant.TenantId);
            var groupId = int.Parse(new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true, AccessRights = 7 } }).Result.ToString());
            new UserGroupsRepository().AddUsersToGroups(new Dictionary<int, List<Guid>> { { groupId, new List<Guid> { user.UserId } } });
            var meshId = MeshUtils.GetRandomBytes(32);
            Assert.True(new MeshRepository().AddMesh(new MeshModel { MeshId = meshId, MeshSerial = 1, MeshData = new byte[] { 1 }, Name = "Lab" }, user.UserId));
            Assert.True(new EndpointGroupRepository().AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { IntValue = groupId, BinaryValue = meshId, Action = true } }, user.UserId).Success);
            userId = user.UserId;
            return meshId;
        }

        private sealed class Agent : IDisposable
        {
            private readonly TcpClient _client;
            private readonly SslStream _tls;

            public Agent(TcpClient client, SslStream tls)
            {
                _client = client;
                _tls = tls;
            }

            public int Port => ((IPEndPoint)_client.Client.LocalEndPoint).Port;

            public void Write(byte[] block) => _tls.Write(block, 0, block.Length);

            // The next block the server sent, or null once it has closed the connection.
            public byte[] Read()
            {
                var header = new byte[4];
                if (!Fill(header)) return null;
                var block = new byte[(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 2))];
                header.CopyTo(block, 0);
                var data = new byte[block.Length - 4];
                if (!Fill(data)) return null;
                data.CopyTo(block, 4);
                return block;
            }

            private bool Fill(byte[] buffer)
            {
                for (int read = 0, n; read < buffer.Length; read += n)
                {
                    try { n = _tls.Read(buffer, read, buffer.Length - read); } catch (IOException) { return false; }
                    if (n == 0) return false;
                }
                return true;
            }

            public void Dispose()
            {
                _tls.Dispose();
                _client.Close();
            }
        }

        // An agent connection to the server's agent port, which first gets a block that is only a header
        // (PROXY, none) and then the node block.
        private async Task<Agent> Connect(byte[] groupId, IntelAmtProvisioningState? amt = null)
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, _server.Port);
            var tls = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => true) { ReadTimeout = 20000 };
            await tls.AuthenticateAsClientAsync("localhost", new X509CertificateCollection { Tls }, SslProtocols.Tls12, false);
            foreach (var block in new[] { AgentProgram.Block((int)ProtocolBlocks.PROXY, new byte[0]), AgentProgram.Block((int)ProtocolBlocks.NODEINFO, AgentProgram.NodeBlock(Node, groupId, "PC-T", "Linux", 0, amt, amt == null ? null : IPAddress.Loopback)) })
            {
                await tls.WriteAsync(block, 0, block.Length);
            }
            return new Agent(client, tls);
        }

        private static AmtProvisioningKeyState WaitForSetupState(byte[] nodeId, AmtProvisioningKeyState state, out int? profileId, out string helloAddress)
        {
            string pid = null;
            AmtProvisioningKeyState stored = AmtProvisioningKeyState.Invalid;
            profileId = null;
            helloAddress = null;
            // The record is copied from the group at the node block and again, with its hello address, on provisioning.
            for (int i = 0; i < 40 && (stored != state || helloAddress == null); i++, Thread.Sleep(250))
            {
                AMTProvision.GetAmtProvisioningRecord(ref pid, nodeId, out stored, out _, out _, out helloAddress, out profileId, out _, out _);
            }
            return stored;
        }

        [Fact]
        public async Task AgentsAmtProvisioningRequestGetsTheGroupsSetupWithItsProfileAndHelloAddress()
        {
            var groupId = EndpointGroup(out Guid userId);
            var added = new AMTProfileRepository().AddUpdateAMTProfile(new AMTProfile { Name = "Lab", TenantId = SecurityTests.AddTenant("Tenant " + Guid.NewGuid()).TenantId, WiFiConnectionSettings = new WiFiConnection() }, userId);
            Assert.True(added.Success, added.Message);
            var profileId = (int)added.Result;
            new AmtSetupRepository().WriteDbValuesForEnablingAutoProvisioning(true, "P@ssw0rd1", groupId, true, profileId, new AmtCertificate { Thumbprint = "AB12", CommonName = "example.com" });
            var nodeId = MeshUtils.HexToBytes(NodeIdHex);
            _server.ServerSettings.SwarmDirectRouting = 1;
            try
            {
                using (var agent = await Connect(groupId, IntelAmtProvisioningState.Pre))
                {
                    agent.Write(AgentProgram.Block((int)ProtocolBlocks.AMTPROVISIONING, AgentProgram.AmtProvisioningRequest("example.com")));
                    byte[] block;
                    while ((block = agent.Read()) != null && !(block[1] == (int)ProtocolBlocks.AMTPROVISIONING && block[5] == 2)) { }
                    agent.Write(block); // the one-time password, set
                    Assert.Equal(AmtProvisioningKeyState.PendingPhase1, WaitForSetupState(nodeId, AmtProvisioningKeyState.PendingPhase1, out int? storedProfileId, out string helloAddress));
                    Assert.Equal((profileId, "127.0.0.1:16993"), (storedProfileId, helloAddress));
                    // The server reaches its Intel AMT at that address, which the API's endpoint checks count.
                    Assert.True(await new global::MeshServersCommon.code.DB.Repositories.EndpointRepository().IsAmtReachableAsync(nodeId));
                }

                // A setup to retry once the agent connects is due again when it does.
                global::MeshServersCommon.MeshDatabase.SetAmtProvisioningRecordStateByEndpointId(nodeId, AmtProvisioningKeyState.RetryPhase2OnConnect);
                using (var agent = await Connect(groupId, IntelAmtProvisioningState.Post))
                {
                    Assert.Equal(AmtProvisioningKeyState.PendingPhase2, WaitForSetupState(nodeId, AmtProvisioningKeyState.PendingPhase2, out int? storedProfileId, out _));
                    Assert.Equal(profileId, storedProfileId);
                }
            }
            finally
            {
                _server.ServerSettings.SwarmDirectRouting = 0;
            }
        }

        [Fact]
        public async Task AgentRegistersIsListedAndACommandForItReachesItsConnection()
        {
            var groupId = EndpointGroup(out Guid userId);
            using (var agent = await Connect(groupId))
            {
                // Registered, the server asks the agent's state (TARGETSTATUS).
                Assert.Equal((int)ProtocolBlocks.TARGETSTATUS, IPAddress.NetworkToHostOrder(BitConverter.ToInt16(agent.Read(), 0)));
                var connected = (MeshAgent)_server.agents[NodeIdHex];
                Assert.Equal("PC-T", connected.Name);

                var listed = (await new EndpointRepository(null, null, null).GetEndpointSummariesAsync(userId.ToString(), (string)null)).Single();
                Assert.Equal(NodeIdHex, listed.EndpointId);
                Assert.Equal("PC-T", listed.ComputerName);
                Assert.True(listed.IsConnected);
                Assert.NotNull(listed.LastUpdate);
                Assert.Equal((short)0, listed.PlatformType);

                // An alert that the site puts on its message bus (started as WebApiConfig starts it),
                // labelled with the node id, goes through the swarm server to the agent as it is; it is
                // sent again until the bus has connected.
                typeof(WebApiConfig).GetMethod("InitializeMessageManager", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                var alert = AgentProgram.Block((int)ProtocolBlocks.GETSTATE, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(10)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(30))).Concat(Encoding.UTF8.GetBytes("Hello")).ToArray());
                byte[] received = null;
                var sending = Task.Run(async () =>
                {
                    for (int i = 0; i < 40 && received == null; i++)
                    {
                        if (WebApiGlobalConfiguration.Singleton.MessageManager != null) WebTools.SendAlertCommandNoCheck(MeshUtils.HexToBytes(NodeIdHex), NodeIdHex, "Hello", 30);
                        await Task.Delay(500);
                    }
                });
                byte[] block;
                while ((block = agent.Read()) != null && !block.SequenceEqual(alert)) { }
                received = block ?? new byte[0];
                await sending;
                WebApiGlobalConfiguration.Singleton.MessageManager?.Stop();
                Assert.Equal(alert, received);
            }
        }

        [Fact]
        public async Task SecondConnectionReplacesTheFirstAndAnUnknownEndpointGroupIsRefused()
        {
            var groupId = EndpointGroup(out _);
            using (var first = await Connect(groupId))
            {
                Assert.NotNull(first.Read());
                using (var second = await Connect(groupId))
                {
                    Assert.NotNull(second.Read());
                    while (first.Read() != null) { }
                    Assert.Equal(second.Port, ((MeshAgent)_server.agents[NodeIdHex]).GetEndPoint().Port);
                }
            }

            using (var refused = await Connect(MeshUtils.GetRandomBytes(32)))
            {
                Assert.Null(refused.Read());
            }
        }

        // An agent's Intel AMT pre-check reply (GETSTATE, GETWMIDBVAL) whose query found nothing has no columns.
        [Fact]
        public void PreCheckReplyWithNoColumnsRecordsTheStepAsNotFound()
        {
            var reply = new byte[18];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)ProtocolBlocks.GETSTATE)).CopyTo(reply, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)18)).CopyTo(reply, 2);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0xF)).CopyTo(reply, 4);
            var step = Enum.ToObject(typeof(MeshAgent).GetNestedType("AmtPreCheckSteps", BindingFlags.NonPublic), 0); // HECIDriver
            var result = (global::MeshServersCommon.code.OperationResult)typeof(CentralServer).GetMethod("ProcessAMTPreCheckWmiResponse", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new[] { step, new AgentQueryResponse { NodeId = new byte[32], Response = reply } });
            Assert.True(result.Success);
            Assert.False(((ConfigurableAMTComponent)result.Result).Status);
        }

        // The agent update timer goes on after an hourly agent store reset that meets a failing database.
        [Fact]
        public void AgentUpdateTimerRunsOnWhenTheAgentStoreResetFails()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var timer = (System.Timers.Timer)typeof(CentralServer).GetField("_timerAgentUpdate", flags).GetValue(_server);
            timer.Stop();
            typeof(CentralServer).GetField("timerLastDbUpdate", flags).SetValue(_server, DateTime.MinValue);
            DBCore.KillSwitch = (int)DBCore.KillSwitchType.Immediate; // every connection is refused, as the window's kill switch does
            try { typeof(CentralServer).GetMethod("TimerUpdateAgent", flags).Invoke(_server, new object[] { null, null }); }
            finally { DBCore.KillSwitch = (int)DBCore.KillSwitchType.Disabled; }
            Assert.True(timer.Enabled);
        }
    }
}
