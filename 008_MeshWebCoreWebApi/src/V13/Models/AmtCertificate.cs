/*
 * Plain data record for a stored certificate: names, validity window, private-key presence,
 * thumbprint, PEM text, usage and enabled flags, owning tenant and audit fields. The modification
 * fields are nullable, while the creation fields are not.
 */
using System;

namespace MeshWebCore.WebApi.V13.Models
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

        public bool Enabled { get; set; }

        public Guid TenantId { get; set; }

        public DateTime CreatedOn { get; set; }

        public Guid CreatedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public Guid? ModifiedBy { get; set; }
    }
}
