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
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Backend.Tests.Database;
using MeshInterface;
using MeshServer;
using MeshServersCommon;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using EndpointGroupRepository = MeshServersCommon.code.AccessRight.Repository.EndpointGroupRepository;
using EndpointRepository = MeshWebCore.WebApi.Models.Repositories.EndpointRepository;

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
            MeshSettings.SetSecureSetting("SwarmServer", 1, Regex.Replace(text, @"(?m)^(port|adminport)=\d+", m => m.Groups[1].Value + "=" + FreePort()), 0);
            Server = new CentralServer(null, null);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Close(false);
            Server.Dispose();
            // The servers' settings go again, as the other database tests find the database.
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
        private static readonly SecureRandom Random = new SecureRandom();
        // The agent's node certificate (with its key) and its TLS certificate issued by it.
        private static readonly X509Certificate2 Node, Tls;
        private static readonly string NodeIdHex;
        private readonly CentralServer _server;

        static AgentConnectionTests()
        {
            var nodeKey = NewKey();
            var nodeCert = Issue("CN=PC-T", nodeKey.Public, "CN=PC-T", nodeKey.Private, true);
            var tlsKey = NewKey();
            Node = Load(nodeKey.Private, nodeCert);
            Tls = Load(tlsKey.Private, Issue("CN=PC-T, OU=TLS", tlsKey.Public, "CN=PC-T", nodeKey.Private, false), nodeCert);
            NodeIdHex = MeshUtils.BytesToHex(MeshUtils.GetKeyHash(Node));
        }

        public AgentConnectionTests(SwarmServerHost host)
        {
            _server = host.Server;
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }

        private static Org.BouncyCastle.X509.X509Certificate Issue(string subject, AsymmetricKeyParameter key, string issuer, AsymmetricKeyParameter issuerKey, bool ca)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, Random));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(key);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, Random));
        }

        // Mono sends the other certificates of the PKCS#12 that it loaded a certificate from as its chain.
        private static X509Certificate2 Load(AsymmetricKeyParameter key, params Org.BouncyCastle.X509.X509Certificate[] chain)
        {
            var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("agent", new AsymmetricKeyEntry(key), chain.Select(c => new X509CertificateEntry(c)).ToArray());
            using (var stream = new MemoryStream())
            {
                store.Save(stream, "test".ToCharArray(), Random);
                return new X509Certificate2(stream.ToArray(), "test", X509KeyStorageFlags.Exportable);
            }
        }

        private static byte[] Block(int type, byte[] data)
        {
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write(IPAddress.HostToNetworkOrder((short)type));
            writer.Write(IPAddress.HostToNetworkOrder((short)(4 + data.Length)));
            writer.Write(data);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        // The node block: the node certificate's hash, the node id, a serial, the endpoint group and the
        // computer information (142-byte form, name "PC-T").
        private static byte[] NodeBlock(byte[] groupId)
        {
            var computer = new byte[142];
            Encoding.UTF8.GetBytes("PC-T").CopyTo(computer, 8);
            var writer = new BinaryWriter(new MemoryStream());
            using (var sha = SHA256.Create()) writer.Write(sha.ComputeHash(Node.Export(X509ContentType.Cert)));
            writer.Write(MeshUtils.GetKeyHash(Node));
            writer.Write(IPAddress.HostToNetworkOrder((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            writer.Write(Block(1, groupId));
            writer.Write(Block(2, computer));
            return MeshUtils.SignMsg(((MemoryStream)writer.BaseStream).ToArray(), Node);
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
        private async Task<Agent> Connect(byte[] groupId)
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, _server.Port);
            var tls = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => true) { ReadTimeout = 20000 };
            await tls.AuthenticateAsClientAsync("localhost", new X509CertificateCollection { Tls }, SslProtocols.Tls12, false);
            foreach (var block in new[] { Block((int)ProtocolBlocks.PROXY, new byte[0]), Block((int)ProtocolBlocks.NODEINFO, NodeBlock(groupId)) })
            {
                await tls.WriteAsync(block, 0, block.Length);
            }
            return new Agent(client, tls);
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
                var alert = Block((int)ProtocolBlocks.GETSTATE, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(10)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(30))).Concat(Encoding.UTF8.GetBytes("Hello")).ToArray());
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
    }
}
