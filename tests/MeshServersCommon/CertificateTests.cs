using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.CryptoEma;
using Org.BouncyCastle.Security;
using Xunit;
using static MeshServersCommon.CertificateOperations;

namespace Backend.Tests.MeshServersCommon
{
    public class CertificateTests
    {
        private static readonly X509Certificate2 Root = CreateSelfSignedCert("TestRoot", "Mesh", null, "US", SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, true, 2048);

        [Fact]
        public void RootIssuesAServerCertificateThatChainsToIt()
        {
            var operations = new CertificateOperations(new MeshSettings(), null);
            var cert = IssueSignedCert(Root, "server.test", new[] { "server.test" }, "Mesh", "US", 2048, IssueCertType.TlsServer, SignatureAlgorithm.SHA384);
            var other = CreateSelfSignedCert("OtherRoot", "Mesh", null, "US", SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, true, 2048);

            Assert.True(cert.HasPrivateKey);
            Assert.True(operations.IsCertIssuedByRoot(cert, Root));
            Assert.False(operations.IsCertIssuedByRoot(cert, other));
            Assert.True(HasExtendedKeyUsageValue(cert, "1.3.6.1.5.5.7.3.1"));
            Assert.False(operations.IsAmtActivationCert(cert));
            Assert.Null(IssueSignedCert(Root, "x", null, "Mesh", "US", 2048, IssueCertType.TlsServer, SignatureAlgorithm.SHA1));
        }

        // Intel AMT's TLS setup asks for a SHA-256 server certificate from the TLS root, and its CIRA
        // setup for a self-signed SHA-256 root that issues the device's certificate; each goes to the
        // device with its key.
        [Fact]
        public void Sha256CertificatesAreSignedWithSha256AndKeepTheirKeys()
        {
            var operations = new CertificateOperations(new MeshSettings(), null);
            var ciraRoot = operations.CreateSelfSignedCertificate(new CertificateCreationProperties { CommonName = "CIRA Root Certificate", OrgName = "CIRA Root Certificate", OrgUnitName = string.Empty, CountryCode = "US", SigAlg = SignatureAlgorithm.SHA256, KeyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet, KeySize = 3072 });
            var ciraCert = operations.IssueSignedCertificate(ciraRoot, "CIRA", null, "Intel(R) Client Setup Certificate", "US", 2048, IssueCertType.Generic, SignatureAlgorithm.SHA256);
            var tlsCert = operations.IssueSignedCertificate(Root, "pc.test", new string[0], "Mesh", "US", 2048, IssueCertType.TlsServer, SignatureAlgorithm.SHA256);

            foreach (var (cert, issuer) in new[] { (ciraRoot, ciraRoot), (ciraCert, ciraRoot), (tlsCert, Root) })
            {
                Assert.Equal("1.2.840.113549.1.1.11", cert.SignatureAlgorithm.Value); // sha256RSA
                DotNetUtilities.FromX509Certificate(cert).Verify(DotNetUtilities.FromX509Certificate(issuer).GetPublicKey());
                Assert.NotNull(operations.GetPkcs1PrivateKeyFromCertificate(cert));
            }
        }

        [Fact]
        public void ActivationCertificateCarriesTheSetupMarks()
        {
            var operations = new CertificateOperations(new MeshSettings(), null);
            var cert = IssueSignedCert(Root, "setup.test", null, "Mesh", "US", 2048, IssueCertType.TlsConfig, SignatureAlgorithm.SHA512);

            Assert.True(operations.IsAmtActivationCert(cert));
        }

        [Fact]
        public void RequestIsSignedIntoAMatchingCertificate()
        {
            string csr = CreateBase64Csr("host.test", "Mesh", "Lab", "City", "State", "US", "a@b.test", new[] { "host.test" }, 2048, new[] { "1.3.6.1.5.5.7.3.2" }, out RSA key);
            var cert = SignCertFromCsr(Root, csr);
            var unrelated = IssueSignedCert(Root, "host.test", null, "Mesh", "US", 2048, IssueCertType.Generic, SignatureAlgorithm.SHA384);

            Assert.NotNull(key);
            Assert.True(IsValidSettingsCsr(csr));
            Assert.Equal("host.test", cert.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(CertMatchCSR(cert, csr));
            Assert.False(CertMatchCSR(unrelated, csr));
            Assert.True(HasExtendedKeyUsageValue(cert, "1.3.6.1.5.5.7.3.2"));

            // A request whose signed part was changed no longer verifies.
            byte[] raw = System.Convert.FromBase64String(csr);
            raw[raw.Length / 3] ^= 1;
            Assert.False(IsValidSettingsCsr(System.Convert.ToBase64String(raw)));
        }

        [Fact]
        public void PrivateKeyComesOutAsPkcs1()
        {
            var operations = new CertificateOperations(new MeshSettings(), null);
            byte[] pkcs1 = operations.GetPkcs1PrivateKeyFromCertificate(Root);
            var key = Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure.GetInstance(pkcs1);

            Assert.Equal(((RSA)Root.PublicKey.Key).ExportParameters(false).Modulus, key.Modulus.ToByteArrayUnsigned());
            Assert.Null(operations.GetPkcs1PrivateKeyFromCertificate(new X509Certificate2(Root.RawData)));
        }

        [Fact]
        public void AmtPasswordMeetsTheComplexityRule()
        {
            var generator = new RandomStringGenerator();
            for (int i = 0; i < 20; i++)
            {
                string password = generator.GenerateAmtRandomPassword();
                Assert.Equal(16, password.Length);
                Assert.Matches(@"(?=.*\d)(?=.*[a-z])(?=.*[A-Z])(?=.*[^a-zA-Z0-9])", password);
                Assert.DoesNotContain(password, c => c == ':' || c == ',' || c == '"');
            }
        }

        [Fact]
        public void NodeBlockIsReadOnlyWhenSignedByItsNode()
        {
            var agent = CreateSelfSignedCert("TestAgent", "MeshOrg", null, "US", SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, false, 2048);
            byte[] policy = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray();
            byte[] meInfo = { 0, 0, 0x0B, 0xB8, (byte)IntelAmtProvisioningState.Post, 3 };

            var block = NodeInfoBlock.Unserialize(MeshUtils.SignMsg(NodeBlock(agent, GetKeyHashOf(agent), 7, policy, meInfo), agent));
            var foreign = NodeInfoBlock.Unserialize(MeshUtils.SignMsg(NodeBlock(agent, GetKeyHashOf(Root), 7, policy, meInfo), agent));

            Assert.NotNull(block);
            Assert.Equal(MeshUtils.GetKeyHash(agent), block.NodeID);
            Assert.Equal(7u, block.Serial);
            Assert.Equal(MeshUtils.BytesToHex(policy), block.TrustedPolicyHex);
            Assert.Equal(3000u, block.MeInfo.FwBuildNumber);
            Assert.Equal(IntelAmtProvisioningState.Post, block.MeInfo.ProvisioningState);
            Assert.True(block.MeInfo.TlsEnabled && block.MeInfo.TlsOnly);
            Assert.Null(foreign);
            Assert.Null(NodeInfoBlock.Unserialize(new byte[] { 1, 2, 3 }));
        }

        // Beside the computer, the swarm server reads the installer tag, the interfaces it wakes, and
        // the Intel ME details, account and firmware validity from the block.
        [Fact]
        public void NodeBlockCarriesTagInterfacesAndIntelMe()
        {
            var agent = CreateSelfSignedCert("TestAgent", "MeshOrg", null, "US", SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, false, 2048);
            var data = new System.IO.MemoryStream();
            byte[] head = NodeBlock(agent, GetKeyHashOf(agent), 7, new byte[32], new byte[] { 0, 0, 0x03, 0xE8, 2, 1 });
            data.Write(head, 0, head.Length);
            WriteTag(data, 4, System.Text.Encoding.UTF8.GetBytes("*TRANSITIVE-00"));
            byte[] nic = new byte[40 + 3];
            new byte[] { 1, 2, 3, 4, 5, 6, 192, 0, 2, 7, 255, 255, 255, 0, 192, 0, 2, 1 }.CopyTo(nic, 0);
            System.Text.Encoding.UTF8.GetBytes("lan").CopyTo(nic, 40);
            WriteTag(data, 5, nic);
            WriteTag(data, 6, new byte[] { 0, 0x0B, 0x08, 0x32, 0, 0, 0, 5, (byte)HwSku.Amt, 1, 0x5A, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            WriteTag(data, 7, new byte[] { 3, (byte)'u', (byte)'s', (byte)'r', 2, (byte)'p', (byte)'w' });

            var block = NodeInfoBlock.Unserialize(MeshUtils.SignMsg(data.ToArray(), agent));

            Assert.Equal("*TRANSITIVE-00", block.AgentTag);
            Assert.Equal("192.0.2.7", block.LocalInterfaces.Single().Address.ToString());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, block.LocalInterfaces.Single().Mac);
            Assert.Equal("192.0.2.1", block.LocalInterfaces.Single().Gateway.ToString());
            Assert.Equal("::", block.LocalInterfaces.Single().Address6.ToString());
            Assert.Equal("lan", block.LocalInterfaces.Single().Fqdn);
            Assert.Equal("v11.8.50.1000", block.GetFullAmtVersion());
            Assert.True(block.MeInfo.IsAdminMode() && block.MeInfo.IsAmtEnabled() && !block.MeInfo.IsEhbc());
            Assert.Equal(0x5A, block.MeInfo.Uuid[0]);
            Assert.Equal("usr", block.MeInfo.GuestUser);
            Assert.Equal("pw", block.MeInfo.GuestPassword);
            // Firmware 6.0 to 11.7 is valid only from build 3000 on; 11.8 is not in that range.
            Assert.True(block.IsIntelFwValid());
            block.MeInfo.Version = 0x000B0700;
            Assert.False(block.IsIntelFwValid());
            block.MeInfo.FwBuildNumber = 3000;
            Assert.True(block.IsIntelFwValid());
        }

        private static byte[] GetKeyHashOf(X509Certificate2 cert)
        {
            return MeshUtils.GetKeyHash(cert);
        }

        private static byte[] NodeBlock(X509Certificate2 agent, byte[] nodeId, uint serial, byte[] policy, byte[] meInfo)
        {
            var data = new System.IO.MemoryStream();
            byte[] certHash;
            using (var sha = SHA256.Create()) { certHash = sha.ComputeHash(agent.Export(X509ContentType.Cert)); }
            data.Write(certHash, 0, 32);
            data.Write(nodeId, 0, 32);
            data.Write(new[] { (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial }, 0, 4);
            WriteTag(data, 1, policy);
            WriteTag(data, 3, meInfo);
            return data.ToArray();
        }

        private static void WriteTag(System.IO.MemoryStream data, ushort type, byte[] payload)
        {
            int length = payload.Length + 4;
            data.Write(new[] { (byte)(type >> 8), (byte)type, (byte)(length >> 8), (byte)length }, 0, 4);
            data.Write(payload, 0, payload.Length);
        }
    }
}
