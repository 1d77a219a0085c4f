using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MeshServersCommon;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using PlatformManagerServer;

namespace Backend.Tests.PlatformManagerServer
{
    // Builds service packages the way the store expects them: a zip with manifest.txt and the
    // program's files, and __signatures.bin, a CMS message signing one "SHA-256 hex + entry name"
    // line per entry.
    internal sealed class TestPackage : IDisposable
    {
        // One signer for all tests, made once even when test classes run in parallel.
        private static readonly Lazy<X509Certificate2> signer = new Lazy<X509Certificate2>(() =>
            new CertificateOperations(null, null).CreateSelfSignedCertificate(new CertificateOperations.CertificateCreationProperties
            {
                CommonName = "Package Signer", OrgName = "Test", OrgUnitName = string.Empty, CountryCode = "US",
                SigAlg = CertificateOperations.SignatureAlgorithm.SHA384, KeyStorageFlags = X509KeyStorageFlags.Exportable, KeySize = 2048
            }, null));

        public static X509Certificate2 Signer => signer.Value;

        public readonly DirectoryInfo Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N")));

        public PlatformControllerServer NewServer()
        {
            var server = new PlatformControllerServer(false);
            server.PackageManager = new PackageManager(server) { StoragePath = Directory.CreateDirectory(Path.Combine(Folder.FullName, "Storage")).FullName };
            server.RuntimeManager = new RuntimeManager(server) { RuntimePath = Directory.CreateDirectory(Path.Combine(Folder.FullName, "Runtime")).FullName };
            return server;
        }

        // extraEntry is added after signing, so it is not listed in the signature; files are signed
        // entries that hold their own name; program is the entry point's content, assemblies are
        // files put beside it and namedpipe is its management pipe.
        public FileInfo Make(string name, string version, string signedThumbprint = null, string extraEntry = null, string[] files = null, byte[] program = null, string[] assemblies = null, string namedpipe = null)
        {
            var entries = new Dictionary<string, byte[]>
            {
                ["manifest.txt"] = Encoding.UTF8.GetBytes("name=" + name + "\r\nversion=" + version + "\r\ndesc=Test service\r\nentrypoint=service.exe\r\nsignaturecerthash=" + (signedThumbprint ?? Signer.Thumbprint) + (namedpipe != null ? "\r\nnamedpipe=" + namedpipe : "")),
                ["service.exe"] = program ?? Encoding.UTF8.GetBytes("program " + name + " " + version)
            };
            foreach (string f in files ?? new string[0]) { entries[f] = Encoding.UTF8.GetBytes(f); }
            foreach (string a in assemblies ?? new string[0]) { entries[Path.GetFileName(a)] = File.ReadAllBytes(a); }
            var lines = new List<string>();
            using (SHA256 sha = SHA256.Create())
            {
                foreach (var entry in entries) { lines.Add(Utils.BytesToHex(sha.ComputeHash(entry.Value)) + entry.Key); }
            }
            var cms = new CmsSignedDataGenerator();
            cms.AddSigner(DotNetUtilities.GetKeyPair(Signer.PrivateKey).Private, DotNetUtilities.FromX509Certificate(Signer), CmsSignedGenerator.DigestSha256);
            cms.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { DotNetUtilities.FromX509Certificate(Signer) })));
            entries["__signatures.bin"] = cms.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(string.Join("\r", lines))), true).GetEncoded();
            if (extraEntry != null) entries[extraEntry] = new byte[] { 1 };

            var file = new FileInfo(Path.Combine(Folder.FullName, Guid.NewGuid().ToString("N") + ".zip"));
            using (ZipArchive zip = ZipFile.Open(file.FullName, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (Stream s = zip.CreateEntry(entry.Key).Open()) { s.Write(entry.Value, 0, entry.Value.Length); }
                }
            }
            return file;
        }

        public void Dispose()
        {
            try { Folder.Delete(true); } catch (IOException) { }
        }
    }
}
