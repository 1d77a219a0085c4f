/*
 * Describes a stored AMT certificate: its name, common name, validity window from NotBefore to
 * NotAfter, thumbprint, PEM text and whether it holds a private key. It also has flags for
 * provisioning use and use by an AMT profile, plus tenant and audit fields, where only the
 * modification pair is nullable.
 */
using System;

namespace MeshWebCore.WebApi.V12.Models
{
    public class AmtCertificate
    {
        public int AmtCertificateId { get; set; }
        public string Name { get; set; }
        public string CommonName { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public bool HasPrivateKey { get; set; }
        public string Thumbprint { get; set; }
        public bool IsAmtProvisioningCert { get; set; }
        public bool InUseByAmtProfile { get; set; }
        public string Pem { get; set; }

        // Audit properties
        public bool Enabled { get; set; }

        public Guid TenantId { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
    }
}
