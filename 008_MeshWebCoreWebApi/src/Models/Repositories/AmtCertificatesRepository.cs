/*
 * Exposes tenant-scoped certificates as AmtCertificate objects, built from certificate-manager
 * records. Every read converts records through ConvertFromUserRoleModelCertificate, which loads an
 * X509Certificate2 from the stored PEM to fill the certificate-derived fields and then disposes
 * it. Imports save through the certificate operation first, then re-read each returned thumbprint,
 * so callers get the same converted shape as a plain lookup. The two collaborators come in through
 * the constructor and are shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AmtCertificatesRepository : IAmtProvisioningCertificatesRepository
    {
        private readonly ICertificateManager _certificateManager;
        private readonly IAmtCertificateOperation _amtCertificateOperation;
        /// <summary>
        /// Both dependencies are stored as given, with no null checks; any method that uses a
        /// missing one fails at call time.
        /// </summary>
        public AmtCertificatesRepository(ICertificateManager certificateManager, IAmtCertificateOperation amtCertificateOperation)
        {
            _certificateManager = certificateManager;
            _amtCertificateOperation = amtCertificateOperation;
        }
        /// <summary>
        /// Get AmtProvisioningCertificate(s)
        /// </summary>
        public List<AmtCertificate> GetAmtCertificates(CallerUserInfo callerInfo)
        {
            // A caller with no tenant is rejected before any lookup, because the tenant id is the
            // only scope applied to the listing.
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (!callerInfo.tenantId.HasValue)
            {
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");
            }

            var tenantId = callerInfo.tenantId.Value;

            var list = new List<AmtCertificate>();
            var userRoleAmtCertificates = _certificateManager.GetCertificatesByTenantId(tenantId);
            // A null result from the manager is treated as a failure and thrown, so callers can
            // tell an error apart from an empty tenant, which returns an empty list.
            if (userRoleAmtCertificates == null)
            {
                throw new Exception("Error occurred during call to _certificateManager.GetCertificatesByTenantId with tenantId of " + tenantId);
            }

            // Each record is converted one by one; an exception while converting any record aborts
            // the whole listing rather than skipping that entry.
            foreach (var userRoleAmtCertificate in userRoleAmtCertificates)
            {
                var amtCertificate = ConvertFromUserRoleModelCertificate(callerInfo, userRoleAmtCertificate);

                list.Add(amtCertificate);
            }

            return list;
        }

        /// <summary>
        /// Get AmtProvisioningCertificate
        /// </summary>
        public AmtCertificate GetAmtCertificate(CallerUserInfo callerInfo, int amtCertificateId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (!callerInfo.tenantId.HasValue)
            {
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");
            }

            AmtCertificate amtCertificate = null;
            // The lookup is by id alone, so tenant ownership is checked afterwards: a record that
            // belongs to another tenant gives the same null result as a missing id.
            var userRoleAmtCertificate = _certificateManager.GetCertificateById(amtCertificateId);
            if (userRoleAmtCertificate != null && userRoleAmtCertificate.TenantId == callerInfo.tenantId.Value)
            {
                amtCertificate = ConvertFromUserRoleModelCertificate(callerInfo, userRoleAmtCertificate);
            }

            return amtCertificate;
        }

        /// <summary>
        /// Returns null when no certificate with the thumbprint exists in the caller's tenant; here
        /// the tenant filter is applied by the manager, not in this method.
        /// </summary>
        public AmtCertificate GetAmtCertificateByThumbprint(CallerUserInfo callerInfo, string thumbprint)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (!callerInfo.tenantId.HasValue)
            {
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");
            }

            AmtCertificate amtCertificate = null;
            var userRoleAmtCertificate = _certificateManager.GetCertificateByThumbprint(thumbprint, callerInfo.tenantId.Value);
            if (userRoleAmtCertificate != null)
            {
                amtCertificate = ConvertFromUserRoleModelCertificate(callerInfo, userRoleAmtCertificate);
            }

            return amtCertificate;
        }

        public byte[] ConvertToCer(string pem, bool useMachineKey)
        {
            return _amtCertificateOperation.ConvertFromPemToCer(pem, useMachineKey);
        }

        /// <summary>
        /// Takes the tenant directly rather than a caller, and passes the mesh settings certificate
        /// to the manager along with the name; the manager's status is returned unchanged.
        /// </summary>
        public DeleteStatusEnum DeleteAmtCertificate(Guid tenantId, string name)
        {
            var meshSettingsCert = ServerSettings.GetMeshSettingsCertificate();

            return _certificateManager.DeleteCertificate(name, tenantId, meshSettingsCert);
        }

        /// <summary>
        /// Differs from ImportPfxCertificate only in the true flag passed to
        /// SavePfxCertificateInDb. Each saved thumbprint is looked up again, so an entry in the
        /// returned list is null if that lookup finds nothing for the caller's tenant.
        /// </summary>
        public List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo)
        {
            var thumbprints = _amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, true);
            var list = thumbprints.Select(thumbprint =>
                    GetAmtCertificateByThumbprint(callerInfo, thumbprint))
                .ToList();
            return list;
        }

        public List<AmtCertificate> ImportPfxCertificate(byte[] buffer, string name, string password,
            CallerUserInfo callerInfo)
        {
            var thumbprints = _amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, false);
            var list = thumbprints.Select(thumbprint =>
                GetAmtCertificateByThumbprint(callerInfo, thumbprint)).ToList();
            return list;
        }

        /// <summary>
        /// One thumbprint comes back from the save, and the stored record is re-read so the result
        /// matches what GetAmtCertificateByThumbprint returns.
        /// </summary>
        public AmtCertificate ImportCerCertificate(byte[] buffer, string name, CallerUserInfo callerInfo)
        {
            var thumbprint = _amtCertificateOperation.SaveCerCertificateInDb(buffer, name, callerInfo);
            var amtCertificate = GetAmtCertificateByThumbprint(callerInfo, thumbprint);
            return amtCertificate;
        }
        public AmtCertificate ConvertFromUserRoleModelCertificate(CallerUserInfo callerInfo, MeshServersCommon.UserRoleSystem.Models.Certificate usrAmtCertificate)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            if (usrAmtCertificate == null)
            {
                throw new ArgumentNullException(nameof(usrAmtCertificate));
            }

            // Fields copied from the record are set first. A null Valid counts as enabled, so
            // Enabled is false only when Valid is explicitly false.
            var userAmtCertificate = new AmtCertificate
            {
                AmtCertificateId = usrAmtCertificate.CertificateId,
                                Enabled = usrAmtCertificate.Valid.GetValueOrDefault(true),
                TenantId = usrAmtCertificate.TenantId,
                CreatedBy = usrAmtCertificate.CreatedBy,
                CreatedOn = usrAmtCertificate.CreatedOn,
                ModifiedBy = usrAmtCertificate.ModifiedBy,
                ModifiedOn = usrAmtCertificate.ModifiedOn

            };
            System.Security.Cryptography.X509Certificates.X509Certificate2 certObj = null;

            try
            {
                // The certificate object is created from the decrypted PEM. The finally block
                // hands it to CleanupAndDisposeCert even if this call or a later one throws, in
                // which case certObj may still be null.
                certObj = _amtCertificateOperation.GetCertObject(usrAmtCertificate.DecryptedValue, usrAmtCertificate.CertificateId, callerInfo);
                var (isAmtProvisioningCert, inUseByAmtProfile) = _amtCertificateOperation.GetAmtProperties(certObj, usrAmtCertificate.Name, usrAmtCertificate.StrippedName, callerInfo);

                var subjectNames =
                    MeshServersCommon.CertificateOperations.GetCertificateSubjectAttribute(
                        "CN", certObj);

                // Uses the first CN attribute of the subject, or an empty string if the subject
                // has none.
                userAmtCertificate.CommonName = (subjectNames.Length > 0) == true ? subjectNames.First() : string.Empty;
                userAmtCertificate.Name = usrAmtCertificate.Name;
                userAmtCertificate.HasPrivateKey = certObj.HasPrivateKey;
                // The validity dates are converted to UTC so the API returns times in one time
                // zone, whatever the server's local zone is.
                userAmtCertificate.NotAfter = certObj.NotAfter.ToUniversalTime();
                userAmtCertificate.NotBefore = certObj.NotBefore.ToUniversalTime();
                userAmtCertificate.Pem = usrAmtCertificate.DecryptedValue;
                userAmtCertificate.Thumbprint = certObj.Thumbprint;
                userAmtCertificate.IsAmtProvisioningCert = isAmtProvisioningCert;
                userAmtCertificate.InUseByAmtProfile = inUseByAmtProfile;

                return userAmtCertificate;

            }
            finally
            {
                _amtCertificateOperation.CleanupAndDisposeCert(certObj);
            }
        }

        /// <summary>
        /// Existence is decided only by whether the name lookup in that tenant returns a record.
        /// </summary>
        public bool ExistAmtCertificateByName(string certName, Guid tenantId)
        {
           return _certificateManager.GetCertificateByName(certName, tenantId) != null;
        }
    }
}
