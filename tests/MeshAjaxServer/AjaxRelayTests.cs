extern alias agent;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Database;
using Backend.Tests.MeshServer;
using MeshAjaxServer;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Models;
using Xunit;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using AccessRepository = MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository;
using GroupRepository = MeshWebCore.WebApi.Models.Repositories.EndpointGroupRepository;
using AgentCertificates = agent::MeshAgent.AgentCertificates;
using AgentProgram = agent::MeshAgent.Program;

namespace Backend.Tests.MeshAjaxServer
{
    /// <summary>
    /// A console's relay through the Ajax server's long-poll path (alertstart, msgpost, alertfetch), over
    /// the swarm server's admin port, to a port behind the mesh agent stand-in.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class AjaxRelayTests : IClassFixture<SwarmServerHost>
    {
        private readonly SwarmServerHost _host;

        public AjaxRelayTests(SwarmServerHost host)
        {
            _host = host;
        }

        private static byte[] Command(int command, byte[] data) =>
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)command)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(data.Length + 4)))).Concat(data).ToArray();

        private static byte[] Short(int value) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)value));

        // A TCPRELAY block of relay 1, in the console's SwarmData command to swarm server 1.
        private static byte[] Relay(TcpRelayOperation operation, byte[] data) =>
            Command((int)AjaxAlertSession.AlertCommands.SwarmData, Short(1).Concat(Short((int)ProtocolBlocks.TCPRELAY)).Concat(Short(data.Length + 8)).Concat(Short(1)).Concat(Short((int)operation)).Concat(data).ToArray());

        private static byte[] Http(string url, byte[] post = null)
        {
            using (var client = new WebClient())
            {
                string answer = post == null ? client.DownloadString(url + "&B64=1") : client.UploadString(url + "&B64=1", Convert.ToBase64String(post));
                return Convert.FromBase64String(answer);
            }
        }

        // The data of the first command to the browser that matches (command, data), over up to ten answers to the request.
        private static byte[] Fetch(string request, Func<int, byte[], bool> match)
        {
            for (int i = 0; i < 10; i++)
            {
                byte[] answer = Http(request);
                for (int p = 0; p + 4 <= answer.Length; p += (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(answer, p + 2)))
                {
                    byte[] data = answer.Skip(p + 4).Take((ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(answer, p + 2)) - 4).ToArray();
                    if (match(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(answer, p)), data)) return data;
                }
            }
            return null;
        }

        private static int RelayOperation(byte[] swarmData) => IPAddress.NetworkToHostOrder(BitConverter.ToInt16(swarmData, 8));

        [Fact]
        public async Task RelayThroughTheLongPollPathCarriesTextToAPortBehindAnAgentAndAnUnknownNodeIsRefused()
        {
            // A tenant user with rights on an endpoint group that allows TCP relays (and KVM, which the swarm server asks
            // before it sends an agent CONNECT), and the AJAX cookie the API would give that user.
            var tenant = SecurityTests.AddTenant("Tenant " + Guid.NewGuid());
            var user = SecurityTests.AddUser(Guid.NewGuid() + "@example.com", tenant.TenantId);
            var policy = await new GroupRepository().CreateEndpointGroup(new NewEndpointGroup { Name = "Relay", Description = "Relay", Permissions = new EndpointGroupPermissions { AllowTcpCommunication = true, AllowKvm = true } }, user.UserId);
            var groupId = int.Parse(new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenant.TenantId, CreatedOn = DateTime.UtcNow, Valid = true, AccessRights = 7 } }).Result.ToString());
            new UserGroupsRepository().AddUsersToGroups(new Dictionary<int, List<Guid>> { { groupId, new List<Guid> { user.UserId } } });
            Assert.True(new AccessRepository().AddRemoveAccess(new List<AddRemoveItem> { new AddRemoveItem { IntValue = groupId, BinaryValue = policy.PolicyID, Action = true } }, user.UserId).Success);
            string cookie = global::MeshServersCommon.MeshDatabase.GenerateAjaxCookie(user.UserId, 60, out DateTime expire);
            AccessTokenRepository.SaveUserToken(new JWToken { accessTokenHash = Guid.NewGuid().ToString("N"), userId = user.UserId, cookie = cookie, originalIssuedDate = DateTime.UtcNow, expirationDate = expire, maxExpirationDate = expire });

            // The port on the agent's machine echoes what it reads.
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            var echoing = Task.Run(async () =>
            {
                using (var connection = await echo.AcceptTcpClientAsync())
                {
                    var buffer = new byte[1024];
                    for (int n; (n = await connection.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0;) await connection.GetStream().WriteAsync(buffer, 0, n);
                }
            });

            // The agent stand-in, registered in that group.
            string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            string nodeIdHex = MeshUtils.BytesToHex(MeshUtils.GetKeyHash(new AgentCertificates(pfx, "PC-R").Node));
            var main = typeof(AgentProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, new object[] { new[] { "-server:127.0.0.1:" + _host.Server.Port, "-group:" + policy.PolicyIdHex, "-name:PC-R", "-cert:" + pfx } })) { IsBackground = true }.Start();
            for (int i = 0; i < 100 && _host.Server.agents[nodeIdHex] == null; i++) Thread.Sleep(100);

            // The Ajax server, as its program starts it, on a free port, with the swarm server's admin port.
            MeshSettings.GetSecureSetting("AjaxServer", 1, out string text, out _);
            int port = TestPorts.FreePort();
            text = Regex.Replace(text, @"(?m)^(swarmserver1=[^:\r\n]+):\d+", "${1}:" + _host.Server.AdminPort);
            MeshSettings.SetSecureSetting("AjaxServer", 1, Regex.Replace(text, @"(?m)^bind=[^\r\n]*", "bind=http://+:" + port + "/"), 0);
            var ajax = new CentralAjaxServer(null, null);
            ajax.Start();
            try
            {
                string url = "http://127.0.0.1:" + port, fetch = url + "/alertfetch?AC=" + cookie;
                Assert.NotNull(Fetch(url + "/alertstart?AC=" + cookie, (c, d) => c == (int)AjaxAlertSession.AlertCommands.AjaxCookie));
                Http(url + "/msgpost?AC=" + cookie, Command((int)AjaxAlertSession.AlertCommands.SwarmConnect, Short(1)));
                Assert.NotNull(Fetch(fetch, (c, d) => c == (int)AjaxAlertSession.AlertCommands.SwarmConnect));

                // CONNECT names the node and the port; the agent connects to it and the console is told.
                byte[] target = MeshUtils.HexToBytes(nodeIdHex).Concat(new byte[] { 0 }).Concat(Short(((IPEndPoint)echo.LocalEndpoint).Port)).ToArray();
                Http(url + "/msgpost?AC=" + cookie, Relay(TcpRelayOperation.CONNECT, target));
                Assert.NotNull(Fetch(fetch, (c, d) => c == (int)AjaxAlertSession.AlertCommands.SwarmData && RelayOperation(d) == (int)TcpRelayOperation.CONNECT));
                Http(url + "/msgpost?AC=" + cookie, Relay(TcpRelayOperation.DATA, Encoding.ASCII.GetBytes("hello relay")));
                byte[] back = Fetch(fetch, (c, d) => c == (int)AjaxAlertSession.AlertCommands.SwarmData && RelayOperation(d) == (int)TcpRelayOperation.DATA);
                Assert.Equal("hello relay", Encoding.ASCII.GetString(back, 10, back.Length - 10));
                Http(url + "/msgpost?AC=" + cookie, Relay(TcpRelayOperation.DISCONNECT, new byte[0]));
                Assert.True(echoing.Wait(10000));

                // A node that is not registered is refused (ERROR, TargetNodeNotFound).
                Http(url + "/msgpost?AC=" + cookie, Relay(TcpRelayOperation.CONNECT, MeshUtils.GetRandomBytes(32).Concat(new byte[] { 0 }).Concat(Short(7)).ToArray()));
                byte[] refused = Fetch(fetch, (c, d) => c == (int)AjaxAlertSession.AlertCommands.SwarmData && RelayOperation(d) == (int)TcpRelayOperation.ERROR);
                Assert.Equal((int)MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound, IPAddress.NetworkToHostOrder(BitConverter.ToInt16(refused, 10)));
            }
            finally
            {
                ajax.Stop(false);
                echo.Stop();
                File.Delete(pfx);
            }
        }

        [Fact]
        public void AHandlerThatClosesTheTunnelWhenToldOfItsCloseIsToldOnce()
        {
            var relay = new LocalSwarmServer("user", 1);
            var tunnel = new SerialTunnel(relay, new byte[32], false, false, 80, null);
            int told = 0;
            tunnel.onConnectionStateChanged += (sender, errorCode, leader) => { if (++told < 3) sender.Close(); };

            tunnel.Close();
            Assert.Equal(1, told);
            Assert.Empty(relay.TcpTunnels);
        }

        [Fact]
        public void ABufferLongerThanAFrameGoesOutInFramesThatEachGiveTheirLength()
        {
            var relay = new LocalSwarmServer("user", 1);
            var sent = new MemoryStream();
            typeof(LocalSwarmServer).GetField("stream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(relay, new SslStream(new MemoryStream()));
            typeof(LocalSwarmServer).GetField("bstream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(relay, new BufferedStream(sent));
            var tunnel = new SerialTunnel(relay, new byte[32], false, false, 80, null) { connected = true };
            byte[] data = Enumerable.Repeat((byte)'a', 70000).ToArray();
            tunnel.Send(data, 0, data.Length);
            for (int i = 0; i < 50 && sent.Length < 70008; i++) Thread.Sleep(100);

            // Each frame: type, length, relay id, DATA, then its part of the buffer.
            byte[] frames = sent.ToArray();
            var got = new MemoryStream();
            for (int p = 0, n; p < frames.Length; p += n) { n = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(frames, p + 2)); got.Write(frames, p + 8, n - 8); }
            Assert.Equal(data, got.ToArray());
        }

        [Fact]
        public void AChunkedRequestBodyIsForwardedThroughTheTunnel()
        {
            // The Ajax server the session reports to, and a relay link and tunnel that write into memory.
            var ajax = (CentralAjaxServer)FormatterServices.GetUninitializedObject(typeof(CentralAjaxServer));
            typeof(CentralAjaxServer).GetField("HttpContextTracking", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(ajax, new Hashtable());
            CentralAjaxServer.Server = ajax;
            var relay = new LocalSwarmServer("user", 1);
            var sent = new MemoryStream();
            typeof(LocalSwarmServer).GetField("stream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(relay, new SslStream(new MemoryStream()));
            typeof(LocalSwarmServer).GetField("bstream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(relay, new BufferedStream(sent));
            int port = TestPorts.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            try
            {
                // A browser posts its body with chunked transfer encoding, so no length is given.
                var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{port}/page");
                request.Method = "POST";
                request.SendChunked = true;
                request.Timeout = 10000;
                Task.Run(() =>
                {
                    using (var body = request.GetRequestStream()) { body.Write(Encoding.ASCII.GetBytes("abc"), 0, 3); }
                    try { request.GetResponse(); } catch (WebException) { }
                });
                var session = new AjaxHttpSession { context = listener.GetContext(), targeturl = new Uri("http://node/page"), server = relay };
                var tunnel = new SerialTunnel(relay, new byte[32], false, false, 80, session) { connected = true };
                typeof(AjaxHttpSession).GetField("serialtunnel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(session, tunnel);

                session.KickStartSession();
                string forwarded = "";
                for (int i = 0; i < 50 && !forwarded.EndsWith("0\r\n\r\n"); i++) { Thread.Sleep(100); forwarded = Encoding.ASCII.GetString(sent.ToArray()); }
                Assert.StartsWith("POST /page HTTP/1.1\r\n", forwarded.Substring(8));
                Assert.EndsWith("\r\n\r\n3\r\nabc\r\n0\r\n\r\n", forwarded);
            }
            finally
            {
                CentralAjaxServer.Server = null;
                listener.Close();
            }
        }
    }
}
