using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Backend.Tests.Database;
using ManageabilityStack;
using MeshInterface;
using MeshManageabilityServer.code.WsMan;
using MeshServer;
using MeshServersCommon;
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
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln"))) dir = dir.Parent;
            var random = new Random();
            string address = "127." + random.Next(1, 255) + "." + random.Next(1, 255) + "." + random.Next(2, 255);
            var uuid = Guid.NewGuid();
            var nodeId = MeshUtils.GetRandomBytes(32);
            var device = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir.FullName, "stubs", "AmtDevice", "bin", "Debug", "net48", "AmtDevice.exe")}\" -address:{address} -user:{User} -password:{Password} -uuid:{uuid} -mps:127.0.0.1:{_server.Port}") { UseShellExecute = false, RedirectStandardOutput = true });
            var printed = new ConcurrentQueue<string>();
            device.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Enqueue(e.Data); };
            device.BeginOutputReadLine();
            try
            {
                for (int i = 0; i < 100 && !printed.Any(l => l.StartsWith("Device ")); i++) Thread.Sleep(100);
                // What the manageability server's CIRA setup gives the device and the database.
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

                MeshAmt amt = null;
                for (int i = 0; i < 60 && (amt = _server.GetMeshAmt(nodeId)) == null; i++) Thread.Sleep(500);
                Assert.NotNull(amt);
                for (int i = 0; i < 20 && amt.SystemId == Guid.Empty; i++) Thread.Sleep(500);
                Assert.Equal(uuid, amt.SystemId);
            }
            finally
            {
                if (!device.HasExited) device.Kill();
            }
        }
    }
}
