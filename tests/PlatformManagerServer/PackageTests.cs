using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using PlatformManagerServer;
using Xunit;

namespace Backend.Tests.PlatformManagerServer
{
    public class PackageTests
    {
        [Fact]
        public void SignedPackageIsReadBackWithItsManifestAndSigner()
        {
            using (var t = new TestPackage())
            {
                FileInfo zip = t.Make("Relay", "1.2.0");
                Assert.Equal(TestPackage.Signer.Thumbprint, Packager.Validate(zip.FullName).Thumbprint);

                ServicePackage package = t.NewServer().PackageManager.GetFileManifest(zip);
                Assert.Equal("Relay-1.2.0", package.key);
                Assert.Equal("Test service", package.description);
                Assert.Equal(TestPackage.Signer.Thumbprint, package.signCert.Thumbprint);
            }
        }

        [Fact]
        public void PackageWithAnUnsignedEntryOrAnotherSignerIsRejected()
        {
            using (var t = new TestPackage())
            {
                PackageManager store = t.NewServer().PackageManager;
                FileInfo added = t.Make("Relay", "1.2.0", extraEntry: "extra.dll");
                Assert.Null(Packager.Validate(added.FullName));
                Assert.Null(store.GetFileManifest(added));
                Assert.Null(store.GetFileManifest(t.Make("Relay", "1.2.0", signedThumbprint: new string('0', 40))));
            }
        }

        [Fact]
        public void SignatureCarryingAnotherCertificateBeforeItsSignerGivesTheSigner()
        {
            var cms = new CmsSignedDataGenerator();
            cms.AddSigner(DotNetUtilities.GetKeyPair(TestPackage.Signer.PrivateKey).Private, DotNetUtilities.FromX509Certificate(TestPackage.Signer), CmsSignedGenerator.DigestSha256);
            cms.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { DotNetUtilities.FromX509Certificate(AdminConsoleTests.TlsCertificate()), DotNetUtilities.FromX509Certificate(TestPackage.Signer) })));
            byte[] signature = cms.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes("manifest")), true).GetEncoded();

            Assert.True(Utils.VerifyMsg(signature, out byte[] message, out X509Certificate2 cert));
            Assert.Equal(TestPackage.Signer.Thumbprint, cert.Thumbprint);
        }

        [Fact]
        public void StoreKeepsOnlyTheHighestVersionOfAPackage()
        {
            using (var t = new TestPackage())
            {
                PackageManager store = t.NewServer().PackageManager;
                Assert.True(store.AddPackage(t.Make("Relay", "1.0.0"), false, null));
                Assert.True(store.AddPackage(t.Make("Relay", "2.0.0"), false, null));
                Assert.False(store.AddPackage(t.Make("Relay", "1.5.0"), false, null));

                Assert.Equal(new[] { "Relay-2.0.0" }, store.ServicePackages.Keys.Cast<string>().ToArray());
                Assert.Single(Directory.GetFiles(store.StoragePath, "*.zip"));
            }
        }

        [Fact]
        public void DeployedRuntimeIsReadBackThroughItsSignature()
        {
            using (var t = new TestPackage())
            {
                PlatformControllerServer server = t.NewServer();
                Assert.True(server.RuntimeManager.Deploy(server.PackageManager.GetFileManifest(t.Make("Relay", "1.2.0"))));

                var manifest = new FileInfo(Path.Combine(server.RuntimeManager.RuntimePath, "Relay.txt"));
                ServiceRuntime runtime = t.NewServer().RuntimeManager.GetFileManifest(manifest);
                Assert.Equal(ServiceRuntime.RunState.Stopped, runtime.state);
                Assert.Equal(TestPackage.Signer.Thumbprint, runtime.signCert.Thumbprint);

                // A deployed file that no longer matches its signed hash makes the runtime invalid.
                File.AppendAllText(Path.Combine(server.RuntimeManager.RuntimePath, "Relay", "service.exe"), "x");
                Assert.Null(t.NewServer().RuntimeManager.GetFileManifest(manifest));
            }
        }

        [Fact]
        public void ProgramLaunchedBeforeAResetIsFoundRunningAnswersItsConsoleAndIsHaltedAfterIt()
        {
            using (var t = new TestPackage())
            {
                // The runtime's entry point is a program that runs until it is stopped. It joins its
                // management pipe as the servers do, with the project's assemblies beside it, and
                // answers their common commands.
                string exe = Path.Combine(t.Folder.FullName, "service.exe");
                string[] assemblies = { typeof(global::MeshServersCommon.SoftwareManager).Assembly.Location, typeof(global::MeshInterface.MeshUtils).Assembly.Location, typeof(NLog.Logger).Assembly.Location };
                new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(assemblies) { GenerateExecutable = true, OutputAssembly = exe }, "using MeshServersCommon; class Service { static void Main() { " +
                    "SoftwareManager.SetupManager(\"" + t.Folder.Name + "\", null, true).OnConsoleCommand += (m, p, c) => SoftwareManager.HandleCommonCommands(p, c.Split(' ')); System.Threading.Thread.Sleep(-1); } }");
                PlatformControllerServer before = t.NewServer();
                Assert.True(before.RuntimeManager.Deploy(before.PackageManager.GetFileManifest(t.Make("Relay", "1.0.0", program: File.ReadAllBytes(exe), assemblies: assemblies, namedpipe: t.Folder.Name))));
                before.RuntimeManager.Scan();
                Assert.True(before.RuntimeManager.Launch((ServiceRuntime)before.RuntimeManager.RuntimePackages["Relay"]));
                int id = ((ServiceRuntime)before.RuntimeManager.RuntimePackages["Relay"]).process.Id;
                before.RuntimeManager.Dispose();

                // The reset's new server finds the program among the running processes.
                PlatformControllerServer after = t.NewServer();
                int port = TestPorts.FreePort();
                after.NetworkManager = new NetworkManager(after, port, false, AdminConsoleTests.TlsCertificate());
                Assert.Equal(0, after.NetworkManager.Start());
                try
                {
                    after.RuntimeManager.Scan();
                    var runtime = (ServiceRuntime)after.RuntimeManager.RuntimePackages["Relay"];
                    Assert.Equal(ServiceRuntime.RunState.Running, runtime.state);
                    Assert.Equal(id, runtime.process.Id);

                    // A console's command reaches the program over its pipe as it was typed, and
                    // the program's answer comes back to the console.
                    for (int i = 0; i < 200 && !runtime.manager.connected; i++) Thread.Sleep(100);
                    using (SslStream console = AdminConsoleTests.Connect(port))
                    {
                        AdminConsoleTests.Send(console, AdminConsole.MProtocolBlocks.AUTH, "admin");
                        AdminConsoleTests.Send(console, AdminConsole.MProtocolBlocks.CONSOLE, "\0\u0005Relaytime");
                        string answer;
                        do { answer = AdminConsoleTests.Receive(console, AdminConsole.MProtocolBlocks.MANAGE); } while ((answer != null) && !answer.Contains("TIME: "));
                        Assert.NotNull(answer);
                    }
                    after.RuntimeManager.Halt(new[] { "Relay" });
                    for (int i = 0; i < 100 && runtime.state != ServiceRuntime.RunState.Stopped; i++) Thread.Sleep(100);
                    Assert.Equal(ServiceRuntime.RunState.Stopped, runtime.state);
                }
                finally
                {
                    after.NetworkManager.Stop();
                    after.RuntimeManager.Dispose();
                    try { Process.GetProcessById(id).Kill(); } catch (ArgumentException) { }
                }
            }
        }

        [Fact]
        public void SiteSyncKeepsPackageFilesInSubfoldersAndDropsStrays()
        {
            using (var t = new TestPackage())
            {
                string www = Path.Combine(t.Folder.FullName, "www");
                Directory.CreateDirectory(Path.Combine(www, "css"));
                File.WriteAllText(Path.Combine(www, "css", "old.css"), "stray");
                File.WriteAllText(Path.Combine(t.Folder.FullName, "applicationHost.config"), "<configuration><system.applicationHost><sites><site name=\"Demo\" id=\"1\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + www + "\" /></application></site></sites></system.applicationHost></configuration>");
                Environment.SetEnvironmentVariable("WEBADMINISTRATION_CONFIG", Path.Combine(t.Folder.FullName, "applicationHost.config"));
                try
                {
                    PlatformControllerServer server = t.NewServer();
                    server.SiteManager = new SiteManager(server) { SitePath = Path.Combine(t.Folder.FullName, "WebSites"), SitePacks = Path.Combine(t.Folder.FullName, "SitePackages") };
                    ServicePackage site = server.PackageManager.GetFileManifest(t.Make("Site", "1.0.0", files: new[] { "css/site.css", "bin/en/app.dll" }));
                    Assert.True(server.SiteManager.Deploy("Demo", new[] { site }, true));

                    Assert.Equal(new[] { "bin/en/app.dll", "css/site.css", "service.exe" },
                        Directory.GetFiles(www, "*", SearchOption.AllDirectories).Select(f => f.Substring(www.Length + 1)).OrderBy(f => f).ToArray());
                }
                finally { Environment.SetEnvironmentVariable("WEBADMINISTRATION_CONFIG", null); }
            }
        }
    }
}
