using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LinkTrak;
using MeshInterface;
using MeshServersCommon;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using Xunit;

namespace Backend.Tests.MeshInterface
{
    public class MeshCommTests
    {
        // A throwaway self-signed certificate with its key.
        private static X509Certificate2 Certificate(string name) => new CertificateOperations(null, null).CreateSelfSignedCertificate(new CertificateOperations.CertificateCreationProperties
        {
            CommonName = name, OrgName = "Test", OrgUnitName = string.Empty, CountryCode = "US",
            SigAlg = CertificateOperations.SignatureAlgorithm.SHA384, KeyStorageFlags = X509KeyStorageFlags.Exportable, KeySize = 2048
        }, null);

        // A command 31 record: 4-byte header, 32-byte node id, state, power, 4 big-endian seconds, address.
        private static byte[] Target(byte state, byte power, int seconds, byte[] addr)
        {
            byte[] data = new byte[4 + 32 + 2 + 4 + 1 + addr.Length];
            data[1] = 31;
            for (int i = 0; i < 32; i++) data[4 + i] = (byte)i;
            data[36] = state;
            data[37] = power;
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seconds)).CopyTo(data, 38);
            data[42] = (byte)addr.Length;
            addr.CopyTo(data, 43);
            return data;
        }

        [Fact]
        public void UnserializeTargetReadsStatePowerAndAddress()
        {
            var t = MeshComm.UnserializeTarget(Target((byte)ConnectionState.ConnectedUpdate, (byte)PowerState.PowerOff, 10, new byte[] { 10, 0, 0, 7 }), 0);
            Assert.Equal(ConnectionState.ConnectedUpdate, t.state);
            Assert.Equal(PowerState.PowerOff, t.power);
            Assert.Equal("10.0.0.7", t.addr.ToString());
            Assert.StartsWith("000102", t.targetnode, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void UnserializeTargetsSkipsOldEntriesAndRejectsBadState()
        {
            byte[] fresh = Target((byte)ConnectionState.Present, 0, 5, new byte[4]);
            byte[] old = Target((byte)ConnectionState.Present, 0, 3000, new byte[4]);
            byte[] msg = new byte[4 + fresh.Length + old.Length];
            msg[1] = 6;
            msg[3] = (byte)msg.Length;
            fresh.CopyTo(msg, 4); // an entry of a command 6 message has the same layout
            old.CopyTo(msg, 4 + fresh.Length);
            var list = MeshComm.UnserializeTargets(msg, 0);
            Assert.Single(list);
            Assert.Equal(ConnectionState.Present, list[0].state);

            msg[4 + 36] = 11; // a state above 10 rejects the whole message
            Assert.Null(MeshComm.UnserializeTargets(msg, 0));
        }

        [Fact]
        public void WmiDataReadsAFinalValueOfZeroLength()
        {
            // A string "ab" with its terminator, then a null value whose 3-byte header ends the data.
            var data = new MeshSwarmServer.WmiData(new byte[] { 130, 0, 3, (byte)'a', (byte)'b', 0, 1, 0, 0 });
            Assert.True(data.GetNext());
            Assert.True(data.GetNext());
            Assert.Equal(MeshSwarmServer.WmiData.DBTYPE.DBTYPE_NULL, data.valtype);
            Assert.Empty(data.valraw);
            Assert.False(data.GetNext());
        }

        [Fact]
        public void WmiIntegersOfFourAndEightBytesAreDecoded()
        {
            Assert.Equal("65536", MeshSwarmServer.GetMeshWmiDBValue((int)MeshSwarmServer.WmiData.DBTYPE.DBTYPE_I4, BitConverter.GetBytes(65536)));
            Assert.Equal("4294967295", MeshSwarmServer.GetMeshWmiDBValue((int)MeshSwarmServer.WmiData.DBTYPE.DBTYPE_UI4, BitConverter.GetBytes(uint.MaxValue)));
            Assert.Equal("-5000000000", MeshSwarmServer.GetMeshWmiDBValue((int)MeshSwarmServer.WmiData.DBTYPE.DBTYPE_I8, BitConverter.GetBytes(-5000000000L)));
            Assert.Equal("5000000000", MeshSwarmServer.GetMeshWmiDBValue((int)MeshSwarmServer.WmiData.DBTYPE.DBTYPE_UI8, BitConverter.GetBytes(5000000000UL)));
        }

        [Fact]
        public void VerifyMsgGivesTheSignerOfAMessageCarryingAnotherCertificateFirst()
        {
            X509Certificate2 signer = Certificate("Signer");
            var cms = new CmsSignedDataGenerator();
            cms.AddSigner(DotNetUtilities.GetKeyPair(signer.PrivateKey).Private, DotNetUtilities.FromX509Certificate(signer), CmsSignedGenerator.DigestSha256);
            cms.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { DotNetUtilities.FromX509Certificate(Certificate("Other")), DotNetUtilities.FromX509Certificate(signer) })));
            byte[] signed = cms.Generate(new CmsProcessableByteArray(new byte[] { 1, 2, 3 }), true).GetEncoded();

            Assert.True(MeshUtils.VerifyMsg(signed, out byte[] message, out X509Certificate2 cert));
            Assert.Equal(signer.Thumbprint, cert.Thumbprint);
        }

        [Fact]
        public void PolicyBlockShorterThanItsHeaderIsRejected()
        {
            // The signer's certificate hash, then only 8 of the 36 bytes of policy ID and serial.
            X509Certificate2 signer = Certificate("Policy");
            byte[] blob = new byte[40];
            using (SHA256 sha = SHA256.Create()) { sha.ComputeHash(signer.Export(X509ContentType.Cert)).CopyTo(blob, 0); }
            Assert.Null(PolicyInfoBlock.Unserialize(MeshUtils.SignMsg(blob, signer)));
        }
    }
}
