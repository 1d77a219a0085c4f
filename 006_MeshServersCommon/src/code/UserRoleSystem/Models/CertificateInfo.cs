/*
 * Data holder for a certificate's name, thumbprint and whether it has a private key.
 */
namespace MeshServersCommon.code.UserRoleSystem.Models
{
    public class CertificateInfo
    {
        public string Name { get; set; }
        public string Thumbprint { get; set; }
        public bool HasPrivateKey { get; set; }
    }
}
