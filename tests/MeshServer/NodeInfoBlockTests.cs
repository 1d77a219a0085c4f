using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MeshInterface;
using Xunit;

namespace Backend.Tests.MeshServer
{
    // The node block an agent sends first (NODEINFO): MeshAgent takes it only when
    // NodeInfoBlock.Unserialize accepts it.
    public class NodeInfoBlockTests
    {
        // A throwaway self-signed agent certificate with its key (PKCS#12, password "test").
        private const string AgentPfx =
            "MIIGAQIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcNAQcB" +
            "MBwGCiqGSIb3DQEMAQYwDgQIHk+a0bxD9P8CAggAgIICaBnDj5PH1sy5cUiXoGF05WIUgDG2mK2gS02cAfzn4kuoS+rkAsO0BMER" +
            "HaJ79LZ+hpGpUQ1wB6HHuVl6b9h8okjvGz6R60pQtSukFHj8LUimHIbJHiLwG2NGlcjkcLG71Gh+XkVwkamfI8/CAOzGYnp8nD7d" +
            "S0W46gmCqEHNoe2UgxtqERV8cUXhWnQZJuPY2L99Vmu5Jlc4OSWcixpE0p9pO1ynepoKPyw84Zc6g0tTQWHtGKrL9TK1skcWbcGK" +
            "PZG7rthYyh2EUqAwEOej54AeZIFyI72lTYPXepUw++mTTtLtEjKen67SxdLoTCbFB+AvtNVK3+cGYlEToK2KZXKYkbwoOKioAn43" +
            "zUxMKSDjA3cEFjCcik5RGDKw3RMkzZEnF+WlTElflt7ZH3910sJYf0A0QXs+EJtHQ2bxuroJ0cHWcIuBF6Rn3QaGkonbjquIWq//" +
            "J5N11xm5AiMGO3nhkrqpnKdRQt/dw+p0ddtIZxXwRQFU6OXMKPfBqwbibIyCTm4A5S0ijn8NZ4BS1zM9Zunoh4sdBRfpgC3gK8cv" +
            "xKc9/x6EFgx4VwDwx0WdixLPPmYKuLz651pdSLdqMQPntKG5F58WeueMuhTAW0EPGtnlVlVAnI9dGf2wMMNf0TWUw6kHnqLmLeRM" +
            "CAZiU5kqlsQwSYiVuBooH32Xcj0rHG4ncWBWmPmjUlZ+1vVLIvmMV091qPtzsRtkOieX4TbYJUSYnkxz3IFmH83eevn5a1exinpo" +
            "QOrV/drBJ2SmcFZOYxHTMbcohEhJzw6Attr6N+QJeGcubwqgD7h9JD/2qs1W9iTfkzMwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCC" +
            "AuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIYtajhW309KsCAggABIICgE03C//Yn81ftbQT9+oL" +
            "FK/ZoObC1dCnyZbFu6fjUFqfeAPsPdETvy59+BumlIu+EbY/xKFU5C+vVnydPqFJkVOANUlq7qgveMz/uFIuknVPyHXjsKH2G1ba" +
            "TqEOQQAPvrp6xVn6/UZGBaqzI+HJHgWzawDD8pRNniWv+IXbxCXPwZtEZX8WOFZf4qznPpHQbZQG5RIAwPT5GW4cLVCzEIdrUb/w" +
            "s2B99VnSdbBAIL9EjV9OQyWUJpncwH1jQnP6UcPmsn2bJq7S68CPQIa9qAtZWq0CPDndsfw5RPG1D1C1hz3wpRhsJkMxDc+KVqtI" +
            "XgdOa4cET9coEDQsAllCsYCIejff5m5EDFcI8QcRnZ7zICK9TS0x8yC8SJhfyhwXZo/kENvyCK+GD4KlOqUOurgF6ZKXJ9KPMlWb" +
            "+3NCPS1AsSoh3m3kR4f5ABL4FDWnVCU/F2OQdf5zZtXmxYWfkM11spXKjTgx73FsR8PMTSjhUl+oLb6cQRpScW/t+0xvUYsnt0tZ" +
            "nAyaBO3+IRVOXYTDZHGsMq1OyriTYoLOUvVIl7uAZcyx25L85ig5RSlkDiDm7VHGQDkS8F1SbSm9Ok+R7v7oGJ7yFyXvsQzI4ZYY" +
            "Kkr4Z5XzRqfWUM24495+UP8NXreFcNFv44hkyUtPJ19Ak3CSGczlYdc+sGf/BAsmthkU/PsalM+hhew6UMQL7wjcGJyOsZEyFb4e" +
            "0dGs5T+4uUP5lH0+olZKG7D+K1K1b/XB5aJ6tXNsY7g48JbDVSbA7J4WuY9hRk4+VWTAe9R8jusmHYPsLAegzWKdZT3OnO04FrOr" +
            "EHPJ27Skb1ERmkx0S4mksghM/fLrDy5Pg2IxJTAjBgkqhkiG9w0BCRUxFgQUSwQmA4La7dbpXVWlI3iQQbKOnhgwMTAhMAkGBSsO" +
            "AwIaBQAEFN2kNrSw7GEukRgTf5r2+Ws4/aecBAg9ZMzSKGL+TwICCAA=";

        private static X509Certificate2 AgentCert() => new X509Certificate2(Convert.FromBase64String(AgentPfx), "test", X509KeyStorageFlags.Exportable);

        private static void Tag(BinaryWriter w, short type, byte[] payload)
        {
            w.Write(IPAddress.HostToNetworkOrder(type));
            w.Write(IPAddress.HostToNetworkOrder((short)(4 + payload.Length)));
            w.Write(payload);
        }

        // The signed part: certificate hash, node id, serial, then the tags.
        private static byte[] Block(X509Certificate2 cert, byte[] nodeId, int serial, byte[] tags)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            using (var sha = SHA256.Create()) { w.Write(sha.ComputeHash(cert.Export(X509ContentType.Cert))); }
            w.Write(nodeId);
            w.Write(IPAddress.HostToNetworkOrder(serial));
            w.Write(tags);
            return MeshUtils.SignMsg(ms.ToArray(), cert);
        }

        private static byte[] Tags()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            byte[] policy = new byte[32];
            policy[0] = 0xAB;
            Tag(w, 1, policy);
            byte[] computer = new byte[142];
            BitConverter.GetBytes((ushort)4).CopyTo(computer, 0);
            BitConverter.GetBytes(20315u).CopyTo(computer, 4);
            System.Text.Encoding.UTF8.GetBytes("PC1").CopyTo(computer, 8);
            Tag(w, 2, computer);
            Tag(w, 3, new byte[] { 0, 0, 0x0B, 0xB8, 2, 1 });
            return ms.ToArray();
        }

        [Fact]
        public void BlockSignedByTheAgentIsRead()
        {
            var cert = AgentCert();
            var block = NodeInfoBlock.Unserialize(Block(cert, MeshUtils.GetKeyHash(cert), 7, Tags()));
            Assert.Equal(MeshUtils.BytesToHex(MeshUtils.GetKeyHash(cert)), block.NodeIdHex);
            Assert.Equal(7u, block.Serial);
            Assert.StartsWith("AB00", block.TrustedPolicyHex, StringComparison.OrdinalIgnoreCase);
            Assert.Equal("PC1", block.ComputerInfo.Name);
            Assert.Equal((ushort)4, block.ComputerInfo.AgentType);
            Assert.Equal(20315u, block.ComputerInfo.AgentVersion);
            Assert.Equal(3000u, block.MeInfo.FwBuildNumber);
            Assert.True(block.MeInfo.TlsEnabled);
        }

        [Fact]
        public void BlockIsRefusedForAnotherNodeIdOrACutTag()
        {
            var cert = AgentCert();
            Assert.Null(NodeInfoBlock.Unserialize(Block(cert, new byte[32], 7, Tags())));
            byte[] tags = Tags();
            Array.Resize(ref tags, tags.Length - 1);
            Assert.Null(NodeInfoBlock.Unserialize(Block(cert, MeshUtils.GetKeyHash(cert), 7, tags)));
        }
    }
}
