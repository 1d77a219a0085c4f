/*
 * Builds the policy block for an endpoint group. A self-signed certificate, with the group as
 * common name and the tenant as organization, is created through ICertificateOperations and
 * wrapped in a PolicyInfoBlock, and its private key is exported as a password-protected PFX.
 * Callers later release that certificate with CleanupAndDisposeCertInPolicyBlock, which goes
 * through the same certificate operations instance.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using MeshInterface;
using MeshServersCommon;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.Common
{
    public class EndpointGroupOperation : IEndpointGroupOperation
    {
        private readonly ICertificateOperations _certificateOperations;

        /// <summary>
        /// Wires concrete certificate operations over new settings and a new database wrapper; the
        /// other constructor takes an injected instance instead.
        /// </summary>
        public EndpointGroupOperation()
        {
            _certificateOperations = new CertificateOperations(new MeshSettings(), new MeshServersCommon.code.DB.Wrappers.MeshDatabaseWrapper());
        }

        public EndpointGroupOperation(ICertificateOperations certificateOperations)
        {
            _certificateOperations = certificateOperations;
        }

        /// <summary>
        /// Returns an empty message with the block on success, or an error message with a null
        /// block; failures come back as values, not as exceptions.
        /// </summary>
        public (string errorMessage, PolicyInfoBlock policyInfoBlock) CreatePolicyBlock(string endpointGroupName, string tenantName, string endpointGroupPassword)
        {
            var selfSignedCertCreationProperties = new CertificateOperations.CertificateCreationProperties
            {
                CommonName = endpointGroupName,
                OrgName = tenantName,
                OrgUnitName = string.Empty,
                CountryCode = string.Empty,
                SigAlg = CertificateOperations.SignatureAlgorithm.SHA384,
                KeyStorageFlags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable,
                IsCaCert = false,
                KeySize = 3072,
                IsThisEmaRootCert = false,
            };

            // A null certificate ends the method early with an error tuple, and nothing needs
            // cleaning up.
            var selfSignedCert = _certificateOperations.CreateSelfSignedCertificate(selfSignedCertCreationProperties, null);
            if (selfSignedCert == null)
            {
                return ("CreatePolicyBlock failed to create self-signed certificate", null);
            }

            try
            {
                // The PFX export can throw. If it does, the catch hands the new certificate to
                // CleanUpPrivateKeyAndDisposeCert before returning the error.
                var policyInfoBlockObject = new PolicyInfoBlock(selfSignedCert)
                {
                    Name = endpointGroupName,
                    MeshAdminPrivateCert = selfSignedCert.Export(X509ContentType.Pfx, endpointGroupPassword),
                };

                return (string.Empty, policyInfoBlockObject);
            }
            catch (Exception e)
            {
                _certificateOperations.CleanUpPrivateKeyAndDisposeCert(selfSignedCert, false);
                return ($"CreatePolicyBlock failed with exception {e}", null);
            }
        }

        public void CleanupAndDisposeCertInPolicyBlock(PolicyInfoBlock policyInfoBlock)
        {
            // A missing block or certificate makes this a no-op. Because the certificate is set to
            // null after disposal, a second call returns here.
            if (policyInfoBlock == null || policyInfoBlock.Certificate == null)
            { 
                return;
            }
            
            _certificateOperations.CleanUpPrivateKeyAndDisposeCert(policyInfoBlock.Certificate, false);
            policyInfoBlock.Certificate = null;
        }
    }
}
