// Stand-in for the mesh agent, the outside program on each managed PC (not part of this project): a
// console program that connects to the swarm server as the server's code expects and registers one
// endpoint. TLS with its node certificate's chain; blocks of [type u16 BE][length u16 BE, header
// included]; first PROXY (none, a block that is only a header) and NODEINFO, signed by the node key,
// with the endpoint group and the computer information given on the command line. It answers the
// server's PING with PING and its TARGETSTATUS queries 1 and 2 with its power state (on), and prints
// every block the server sends it (power commands and alerts decoded). It performs none of them but
// the relays (TCPRELAY): each CONNECT opens a TCP connection to the asked port on this machine (its
// -local address, else 127.0.0.1) and answers CONNECT, or DISCONNECT when nothing listens there; data
// passes both ways in DATA blocks, and either side's DISCONNECT closes both.
// With -amt it reports Intel AMT in its node block (enabled, in that provisioning state: pre, in or
// post, client control mode once post); -local binds its connection to that IPv4 address and reports
// it as its network interface; -dnssuffix then asks the server to provision Intel AMT
// (AMTPROVISIONING 1 with that DNS suffix and no certificate hashes) and answers the one-time
// password the server sends (AMTPROVISIONING 2) with that password, as once it is set in Intel AMT.
//
//   MeshAgent.exe -server:<host>:<port> -group:<endpoint group id> -name:<computer name>
//                 [-os:<operating system>] [-version:<major.minor.build>] [-cert:<node certificate file>]
//                 [-amt:pre|in|post] [-local:<IPv4 address>] [-dnssuffix:<DNS suffix>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MeshInterface;

namespace MeshAgent
{
    // Public: the agent connection tests connect as this agent.
    public static class Program
    {
        private const int PowerStateReport = 9, PowerOn = 32000; // TARGETSTATUS info code and value the server reads
        private const int PowerCommand = 9, Alert = 10;             // the first value of MESSAGE and GETSTATE blocks
        private static readonly Dictionary<ushort, TcpClient> Relays = new Dictionary<ushort, TcpClient>(); // by the server's relay id

        private static int Main(string[] args)
        {
            string server = Arg(args, "server"), group = Arg(args, "group"), name = Arg(args, "name");
            byte[] groupId = group == null ? null : MeshUtils.HexToBytes(group);
            int colon = server?.LastIndexOf(':') ?? -1;
            if (colon <= 0 || groupId?.Length != 32 || string.IsNullOrEmpty(name))
            {
                Console.WriteLine("MeshAgent -server:<host>:<port> -group:<endpoint group id> -name:<computer name> [-os:<operating system>] [-version:<major.minor.build>] [-cert:<node certificate file>] [-amt:pre|in|post] [-local:<IPv4 address>] [-dnssuffix:<DNS suffix>]");
                return 2;
            }
            uint version = (Arg(args, "version") ?? "0").Split('.').Aggregate(0u, (v, part) => v * 100 + uint.Parse(part));
            var certificates = new AgentCertificates(Arg(args, "cert") ?? name + ".pfx", name);
            string amt = Arg(args, "amt"), local = Arg(args, "local"), dnsSuffix = Arg(args, "dnssuffix");
            byte[] block = NodeBlock(certificates.Node, groupId, name, Arg(args, "os") ?? "Linux", version,
                amt == null ? (IntelAmtProvisioningState?)null : (IntelAmtProvisioningState)Enum.Parse(typeof(IntelAmtProvisioningState), amt, true), local == null ? null : IPAddress.Parse(local));
            NodeInfoBlock info = NodeInfoBlock.Unserialize(block); // as the server reads it
            Console.WriteLine($"Endpoint {info.NodeIdHex}: {info.ComputerInfo.Name}, {info.ComputerInfo.OsDesc}, {info.ComputerInfo.AgentVersionString}, endpoint group {info.TrustedPolicyHex}");

            string host = server.Substring(0, colon);
            using (var client = Connect(local, host, int.Parse(server.Substring(colon + 1))))
            using (var tls = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => true))
            {
                tls.AuthenticateAsClient(host, new X509CertificateCollection { certificates.Tls }, SslProtocols.Tls12, false);
                Console.WriteLine("Connected to " + server);
                Send(tls, ProtocolBlocks.PROXY, new byte[0]);
                Send(tls, ProtocolBlocks.NODEINFO, block);
                if (dnsSuffix != null) Send(tls, ProtocolBlocks.AMTPROVISIONING, AmtProvisioningRequest(dnsSuffix));

                byte[] header = new byte[4];
                while (Read(tls, header))
                {
                    var type = (ProtocolBlocks)(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 0));
                    int length = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 2));
                    byte[] data = new byte[Math.Max(length - 4, 0)];
                    if (length < 4 || !Read(tls, data)) break;
                    Console.WriteLine($"<- {type} (0x{(int)type:X4}), {length} bytes: {Describe(type, data)}");

                    if (type == ProtocolBlocks.PING) Send(tls, ProtocolBlocks.PING, new byte[0]);
                    if (type == ProtocolBlocks.TCPRELAY && data.Length >= 4) Relay(tls, IPAddress.Parse(local ?? "127.0.0.1"), data);
                    if (type == ProtocolBlocks.AMTPROVISIONING && data.Length > 2 && data[1] == 2) Send(tls, ProtocolBlocks.AMTPROVISIONING, data);
                    if (type == ProtocolBlocks.TARGETSTATUS && data.Length >= 4 && (Int(data, 0) == 1 || Int(data, 0) == 2))
                    {
                        Send(tls, ProtocolBlocks.TARGETSTATUS, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(PowerStateReport)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(PowerOn))).ToArray());
                    }
                }
            }
            Console.WriteLine("The server closed the connection.");
            return 1;
        }

        // A relay block from the server: [relay id u16 BE][operation u16 BE][its data]; CONNECT's data is an
        // address block, [family u16][port u16 BE][IPv4 address][8 zero bytes], of which the port is taken.
        // A DISCONNECT from the server is answered with its own error code and token, which close the relay.
        private static void Relay(SslStream tls, IPAddress address, byte[] data)
        {
            ushort id = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 0));
            var operation = (TcpRelayOperation)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 2));
            TcpClient relay;
            lock (Relays) Relays.TryGetValue(id, out relay);
            if (operation == TcpRelayOperation.CONNECT && data.Length >= 8)
            {
                int port = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, 6));
                new Thread(() => Carry(tls, id, new IPEndPoint(address, port))) { IsBackground = true }.Start();
            }
            else if (operation == TcpRelayOperation.DATA && relay != null)
            {
                try { relay.GetStream().Write(data, 4, data.Length - 4); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { } // closed meanwhile: Carry tells the server
            }
            else if (operation == TcpRelayOperation.DISCONNECT)
            {
                lock (Relays) Relays.Remove(id);
                relay?.Close();
                Send(tls, ProtocolBlocks.TCPRELAY, data);
            }
        }

        // One relay: connects to the port, then passes what it reads there to the server until either side closes.
        private static void Carry(SslStream tls, ushort id, IPEndPoint target)
        {
            var client = new TcpClient();
            try { client.Connect(target); }
            catch (SocketException)
            {
                Console.WriteLine($"Relay {id}: nothing listens on {target}");
                Send(tls, ProtocolBlocks.TCPRELAY, RelayHeader(id, TcpRelayOperation.DISCONNECT));
                return;
            }
            Console.WriteLine($"Relay {id}: connected to {target}");
            lock (Relays) Relays[id] = client;
            Send(tls, ProtocolBlocks.TCPRELAY, RelayHeader(id, TcpRelayOperation.CONNECT));
            byte[] buffer = new byte[16384];
            try
            {
                for (int n; (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0; )
                {
                    Send(tls, ProtocolBlocks.TCPRELAY, RelayHeader(id, TcpRelayOperation.DATA).Concat(buffer.Take(n)).ToArray());
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            lock (Relays)
            {
                if (!Relays.TryGetValue(id, out TcpClient current) || current != client) return; // the server closed it
                Relays.Remove(id);
            }
            client.Close();
            Console.WriteLine($"Relay {id}: {target} closed");
            Send(tls, ProtocolBlocks.TCPRELAY, RelayHeader(id, TcpRelayOperation.DISCONNECT));
        }

        private static byte[] RelayHeader(ushort id, TcpRelayOperation operation) =>
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)id)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)operation))).ToArray();

        // A connection from the given local address, if any, else in the family of the server's address.
        private static TcpClient Connect(string local, string host, int port)
        {
            if (local == null) return new TcpClient(host, port);
            var client = new TcpClient(new IPEndPoint(IPAddress.Parse(local), 0));
            client.Connect(host, port);
            return client;
        }

        private static string Arg(string[] args, string name)
        {
            string prefix = "-" + name + ":";
            return args.Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(prefix.Length)).FirstOrDefault();
        }

        // The signed node block: the node certificate's hash, the node id, a serial that grows from run to
        // run, then the endpoint group (tag 1) and the computer information in its 142-byte form (tag 2);
        // with Intel AMT, its build number, provisioning state and TLS flags (tag 3) and its version,
        // flags, SKU, provisioning mode and UUID (tag 6); with an address, a network interface (tag 5).
        public static byte[] NodeBlock(X509Certificate2 node, byte[] groupId, string name, string os, uint version,
            IntelAmtProvisioningState? amt = null, IPAddress local = null)
        {
            byte[] computer = new byte[142];
            BitConverter.GetBytes(version).CopyTo(computer, 4);
            Encoding.UTF8.GetBytes(name).Take(64).ToArray().CopyTo(computer, 8);
            Encoding.UTF8.GetBytes(os).Take(64).ToArray().CopyTo(computer, 72);

            var writer = new BinaryWriter(new MemoryStream());
            using (var sha = SHA256.Create()) writer.Write(sha.ComputeHash(node.Export(X509ContentType.Cert)));
            writer.Write(MeshUtils.GetKeyHash(node));
            writer.Write(IPAddress.HostToNetworkOrder((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            writer.Write(Block(1, groupId));
            writer.Write(Block(2, computer));
            if (amt != null)
            {
                writer.Write(Block(3, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(3000)).Concat(new byte[] { (byte)amt, 0 }).ToArray()));
                uint flags = amt == IntelAmtProvisioningState.Post ? 3u : 1u; // enabled; client control mode once provisioned
                writer.Write(Block(6, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0x000B0832)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)flags)))
                    .Concat(new byte[2]).Concat(MeshUtils.GetKeyHash(node).Take(16)).ToArray()));
            }
            if (local != null) writer.Write(Block(5, new byte[6].Concat(local.GetAddressBytes()).Concat(new byte[34]).ToArray()));
            return MeshUtils.SignMsg(((MemoryStream)writer.BaseStream).ToArray(), node);
        }

        public static byte[] Block(int type, byte[] data)
        {
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write(IPAddress.HostToNetworkOrder((short)type));
            writer.Write(IPAddress.HostToNetworkOrder((short)(4 + data.Length)));
            writer.Write(data);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        // AMTPROVISIONING 1: the DNS suffix, its length first, and no certificate hashes.
        public static byte[] AmtProvisioningRequest(string dnsSuffix)
        {
            byte[] suffix = Encoding.UTF8.GetBytes(dnsSuffix);
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)1)).Concat(new[] { (byte)suffix.Length }).Concat(suffix).ToArray();
        }

        private static void Send(SslStream tls, ProtocolBlocks type, byte[] data)
        {
            byte[] block = Block((int)type, data);
            lock (tls) // the relays write from their own threads
            {
                tls.Write(block, 0, block.Length);
                tls.Flush();
            }
            Console.WriteLine($"-> {type} (0x{(int)type:X4}), {block.Length} bytes");
        }

        private static bool Read(SslStream tls, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = tls.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        private static int Int(byte[] data, int offset) => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, offset));

        private static string Describe(ProtocolBlocks type, byte[] data)
        {
            if (type == ProtocolBlocks.MESSAGE && data.Length >= 8 && Int(data, 0) == PowerCommand) return "power command " + (MeshPowerCommands)Int(data, 4);
            if (type == ProtocolBlocks.GETSTATE && data.Length >= 8 && Int(data, 0) == Alert) return $"alert for {Int(data, 4)} s: \"{Encoding.UTF8.GetString(data, 8, data.Length - 8)}\"";
            return MeshUtils.BytesToHex(data);
        }
    }
}
