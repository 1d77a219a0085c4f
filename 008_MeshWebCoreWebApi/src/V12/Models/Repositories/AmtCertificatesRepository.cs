/*
 * Serves AMT certificate records to the web API for the caller's tenant. Stored certificates come
 * from the certificate manager, and each becomes an AmtCertificate by parsing its decrypted PEM
 * and reading its CN, dates, thumbprint and AMT flags; the parsed object is then handed to
 * cleanup. Imports pass the upload to the certificate operation service, which stores it and
 * returns thumbprints. Each thumbprint is then read back through the thumbprint lookup, so callers
 * get the same shape as list reads. Reads require a caller with a tenant id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AmtCertificatesRepository : IAmtProvisioningCertificatesRepository
    {
        private readonly ICertificateManager _certificateManager;
        private readonly IAmtCertificateOperation _amtCertificateOperation;

        public AmtCertificatesRepository(ICertificateManager certificateManager, IAmtCertificateOperation amtCertificateOperation)
        {
            _certificateManager = certificateManager;
            _amtCertificateOperation = amtCertificateOperation;
        }

        /// <summary>
        /// Throws if the caller or its tenant id is missing. A null list from the manager raises an
        /// exception, while an empty list gives an empty result. A conversion failure on any record
        /// propagates and aborts the whole list.
        /// </summary>
        public List<AmtCertificate> GetAmtCertificates(CallerUserInfo callerInfo)
        {
            if (callerInfo == null) { throw new ArgumentNullException("callerInfo"); }
            if (callerInfo.tenantId == null) { throw new ArgumentNullException("callerInfo", "tenantId"); }

            var tenantId = (Guid)callerInfo.tenantId;
            var result = new List<AmtCertificate>();
            var usrAmtCertificates = _certificateManager.GetCertificatesByTenantId(tenantId);
            if (usrAmtCertificates == null) { throw new Exception($"Error occurred during call to _certificateManager.GetCertificatesByTenantId with tenantId of {tenantId.ToString()}"); }

            foreach (var usrAmtCertificate in usrAmtCertificates)
            {
                var webCertObj = ConvertFromUserRoleModelCertificate(callerInfo, usrAmtCertificate);
                result.Add(webCertObj);
            }

            return result;
        }
        /// <summary>
        /// Fetches by id without a tenant filter, then compares the record's TenantId with the
        /// caller's. A missing record and a record from another tenant both return null, so callers
        /// cannot tell the two apart.
        /// </summary>
        public AmtCertificate GetAmtCertificate(CallerUserInfo callerInfo, int amtCertificateId)
        {
            if (callerInfo == null) { throw new ArgumentNullException("callerInfo"); }
            if (callerInfo.tenantId == null) { throw new ArgumentNullException("callerInfo", "tenantId"); }

            AmtCertificate result = null;
            var usrAmtCertificate = _certificateManager.GetCertificateById(amtCertificateId);
            if (usrAmtCertificate != null && usrAmtCertificate.TenantId == (Guid)callerInfo.tenantId)
            {
                result = ConvertFromUserRoleModelCertificate(callerInfo, usrAmtCertificate);
            }

            return result;
        }
        public AmtCertificate GetAmtCertificateByThumbprint(CallerUserInfo callerInfo, string thumbprint)
        {
            if (callerInfo == null) { throw new ArgumentNullException("callerInfo"); }
            if (callerInfo.tenantId == null) { throw new ArgumentNullException("callerInfo", "tenantId"); }

            AmtCertificate result = null;
            // Tenant scoping here comes from passing the tenant id to the manager, not from a
            // comparison in this method.
            var usrAmtCertificate = _certificateManager.GetCertificateByThumbprint(thumbprint, (Guid)callerInfo.tenantId);
            if (usrAmtCertificate != null)
            {
                result = ConvertFromUserRoleModelCertificate(callerInfo, usrAmtCertificate);
            }

            return result;
        }
        public byte[] ConvertToCer(string pem, bool useMachineKey)
        {
            return _amtCertificateOperation.ConvertFromPemToCer(pem,useMachineKey);

        }
        /// <summary>
        /// Unlike the reads, this takes the tenant id directly and does no caller check. The mesh
        /// settings certificate is fetched on every call and passed to the manager with the name.
        /// </summary>
        public DeleteStatusEnum DeleteAmtCertificate(Guid tenantId, string name)
        {
            var meshSettingsCert = ServerSettings.GetMeshSettingsCertificate();
            return _certificateManager.DeleteCertificate(name, tenantId, meshSettingsCert);
        }
        /// <summary>
        /// Passes true as the machine-key flag; ImportPfxCertificate is the same except that it
        /// passes false. Each returned thumbprint is looked up again, so an entry is null if that
        /// lookup finds nothing in the caller's tenant.
        /// </summary>
        public List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo)
        {
            return _amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, true)
                .Select(thumbprint => GetAmtCertificateByThumbprint(callerInfo, thumbprint)).ToList();
        }
        public List<AmtCertificate> ImportPfxCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo)
        {
            return _amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, false)
                .Select(thumbprint => GetAmtCertificateByThumbprint(callerInfo, thumbprint)).ToList();
        }
        public AmtCertificate ImportCerCertificate(byte[] buffer, string name, CallerUserInfo callerInfo)
        {
            var thumbprint = _amtCertificateOperation.SaveCerCertificateInDb(buffer, name, callerInfo);
            return GetAmtCertificateByThumbprint(callerInfo, thumbprint);
        }
        /// <summary>
        /// Copies the database fields first, with a null Valid counted as enabled. The remaining
        /// fields need the parsed certificate.
        /// </summary>
        public AmtCertificate ConvertFromUserRoleModelCertificate(CallerUserInfo callerInfo, MeshServersCommon.UserRoleSystem.Models.Certificate usrAmtCertificate)
        {
            if (callerInfo == null) { throw new ArgumentNullException("callerInfo"); }
            if (usrAmtCertificate == null) { throw new ArgumentNullException("usrAmtCertificate"); }

            var webObj = new AmtCertificate
            {
                AmtCertificateId = usrAmtCertificate.CertificateId,
                Enabled = usrAmtCertificate.Valid ?? true,
                TenantId = usrAmtCertificate.TenantId,
                CreatedBy = usrAmtCertificate.CreatedBy,
                CreatedOn = usrAmtCertificate.CreatedOn,
                ModifiedBy = usrAmtCertificate.ModifiedBy,
                ModifiedOn = usrAmtCertificate.ModifiedOn
            };

            // Declared outside the try so that the finally block can pass it to cleanup even when
            // a later step throws. If GetCertObject itself fails, it is still null at that point.
            X509Certificate2 pCert = null;
            try
            {
                pCert = _amtCertificateOperation.GetCertObject(usrAmtCertificate.DecryptedValue, usrAmtCertificate.CertificateId, callerInfo);
                var (isAmtProvCert, isAmtCertInUse) = _amtCertificateOperation.GetAmtProperties(pCert, usrAmtCertificate.Name, usrAmtCertificate.StrippedName, callerInfo);

                var subjectArray = MeshServersCommon.CertificateOperations.GetCertificateSubjectAttribute("CN", pCert);
                // Takes the first CN value. A certificate without a CN gets an empty string rather
                // than null.
                webObj.CommonName = subjectArray.Length > 0 ? subjectArray.First() : string.Empty;

                webObj.Name = usrAmtCertificate.Name;
                webObj.HasPrivateKey = pCert.HasPrivateKey;
                // X509Certificate2 reports NotAfter and NotBefore in local time, so both are
                // converted to UTC for the response.
                webObj.NotAfter = pCert.NotAfter.ToUniversalTime();
                webObj.NotBefore = pCert.NotBefore.ToUniversalTime();
                webObj.Pem = usrAmtCertificate.DecryptedValue;
                webObj.Thumbprint = pCert.Thumbprint;

                webObj.IsAmtProvisioningCert = isAmtProvCert;
                webObj.InUseByAmtProfile = isAmtCertInUse;
                return webObj;
            }
            finally
            {
                _amtCertificateOperation.CleanupAndDisposeCert(pCert);
            }
        }

        /// <summary>
        /// True when the manager returns any record with this name in the tenant.
        /// </summary>
        public bool ExistAmtCertificateByName(string certName, Guid tenantId)
        {
            return _certificateManager.GetCertificateByName(certName, tenantId) != null;
        }
    }
}
