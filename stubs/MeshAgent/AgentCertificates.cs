// Stand-in for the mesh agent's certificates (the agent is an outside program): the node certificate,
// self-signed, whose public key hash is the endpoint id, kept in a PKCS#12 file so that the agent is the
// same endpoint from run to run; and for each connection a TLS certificate issued by it, loaded with the
// node certificate as its chain, as the swarm server reads the agent's chain. Made with BouncyCastle.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace MeshAgent
{
    public sealed class AgentCertificates
    {
        private const string Password = "meshagent";
        private static readonly SecureRandom Random = new SecureRandom();

        // The node certificate with its key: it signs the node block.
        public X509Certificate2 Node { get; }

        // The TLS certificate with its key, and the node certificate as its chain.
        public X509Certificate2 Tls { get; }

        public AgentCertificates(string file, string name)
        {
            if (!File.Exists(file))
            {
                var key = NewKey();
                var subject = new X509Name("CN=" + name);
                using (var stream = File.Create(file)) Store(key.Private, Issue(subject, key.Public, subject, key.Private, true)).Save(stream, Password.ToCharArray(), Random);
            }
            Pkcs12Store node;
            using (var stream = File.OpenRead(file)) node = new Pkcs12Store(stream, Password.ToCharArray());
            string alias = node.Aliases.Cast<string>().First(node.IsKeyEntry);
            var nodeCert = node.GetCertificate(alias).Certificate;
            Node = Load(node);

            var tlsKey = NewKey();
            var tlsCert = Issue(new X509Name("CN=" + name + ", OU=TLS"), tlsKey.Public, nodeCert.SubjectDN, node.GetKey(alias).Key, false);
            Tls = Load(Store(tlsKey.Private, tlsCert, nodeCert));
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }

        private static BcCertificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, X509Name issuer, AsymmetricKeyParameter issuerKey, bool ca)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, Random));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(issuer);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(ca ? 20 : 1));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, Random));
        }

        // Mono reads PKCS#12 with 3DES-encrypted certificates and keys.
        private static Pkcs12Store Store(AsymmetricKeyParameter key, params BcCertificate[] chain)
        {
            var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("agent", new AsymmetricKeyEntry(key), chain.Select(c => new X509CertificateEntry(c)).ToArray());
            return store;
        }

        private static X509Certificate2 Load(Pkcs12Store store)
        {
            using (var stream = new MemoryStream())
            {
                store.Save(stream, Password.ToCharArray(), Random);
                return new X509Certificate2(stream.ToArray(), Password, X509KeyStorageFlags.Exportable);
            }
        }
    }
}
