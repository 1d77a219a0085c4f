using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MeshServersCommon;
using PlatformManagerServer;
using Xunit;

namespace Backend.Tests.PlatformManagerServer
{
    public class AdminConsoleTests
    {
        internal static X509Certificate2 TlsCertificate()
        {
            var properties = new CertificateOperations.CertificateCreationProperties
            {
                CommonName = "localhost", OrgName = "Test", OrgUnitName = string.Empty, CountryCode = "US",
                SigAlg = CertificateOperations.SignatureAlgorithm.SHA384, KeyStorageFlags = X509KeyStorageFlags.Exportable, KeySize = 2048
            };
            return new CertificateOperations(null, null).CreateSelfSignedCertificate(properties, null);
        }

        internal static SslStream Connect(int port, string host = "127.0.0.1")
        {
            var stream = new SslStream(new TcpClient(host, port).GetStream(), false, (s, c, ch, e) => true);
            stream.AuthenticateAsClient("localhost");
            stream.ReadTimeout = 10000;
            return stream;
        }

        internal static void Send(Stream stream, AdminConsole.MProtocolBlocks type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)type)), 0, 2);
            stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(4 + data.Length))), 0, 2);
            stream.Write(data, 0, data.Length);
        }

        // Returns the text of the next frame of that type, skipping the others; null once the server closes.
        internal static string Receive(Stream stream, AdminConsole.MProtocolBlocks type)
        {
            while (true)
            {
                byte[] header = new byte[4];
                if (!ReadFully(stream, header)) return null;
                byte[] data = new byte[(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 2)) - 4];
                if (!ReadFully(stream, data)) return null;
                if (IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 0)) == (short)type) return Encoding.UTF8.GetString(data);
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, r; read < buffer.Length; read += r)
            {
                try { r = stream.Read(buffer, read, buffer.Length - read); } catch (IOException) { return false; }
                if (r == 0) return false;
            }
            return true;
        }

        [Fact]
        public void ConsoleMustNameItselfBeforeItManagesTheStore()
        {
            using (var t = new TestPackage())
            {
                PlatformControllerServer server = t.NewServer();
                Assert.True(server.PackageManager.AddPackage(t.Make("Relay", "1.0.0"), false, null));
                server.PackageManager.PerformedFirstScan = true;
                int port = TestPorts.FreePort();
                server.NetworkManager = new NetworkManager(server, port, false, TlsCertificate());
                Assert.Equal(0, server.NetworkManager.Start());
                try
                {
                    using (SslStream anonymous = Connect(port))
                    {
                        Send(anonymous, AdminConsole.MProtocolBlocks.REMOVEPACKAGES, "Relay-1.0.0");
                        Assert.Null(Receive(anonymous, AdminConsole.MProtocolBlocks.STORAGEKEYS));
                    }
                    Assert.True(server.PackageManager.ServicePackages.ContainsKey("Relay-1.0.0"));

                    // Both listeners take the port: the console comes over IPv6.
                    using (SslStream console = Connect(port, "::1"))
                    {
                        Send(console, AdminConsole.MProtocolBlocks.AUTH, "admin");
                        Assert.Equal("Relay-1.0.0", Receive(console, AdminConsole.MProtocolBlocks.STORAGEKEYS));
                        Send(console, AdminConsole.MProtocolBlocks.REMOVEPACKAGES, "Relay-1.0.0");
                        // The removal is announced to every named console.
                        Assert.Equal(string.Empty, Receive(console, AdminConsole.MProtocolBlocks.STORAGEKEYS));
                    }
                    Assert.Empty(server.PackageManager.ServicePackages);
                }
                finally { server.NetworkManager.Stop(); }
            }
        }
    }
}
