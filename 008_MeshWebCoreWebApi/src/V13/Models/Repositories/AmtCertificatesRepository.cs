/*
 * Turns the certificates a certificate manager stores per tenant into AmtCertificate models for
 * the API, with lookups scoped to the caller's tenant. Reads go through the manager by tenant, id,
 * thumbprint or name. Imports hand raw bytes to the certificate operation object, which stores
 * them and returns thumbprints; each thumbprint is then read back through
 * GetAmtCertificateByThumbprint. ConvertFromUserRoleModelCertificate is the shared step: it copies
 * stored metadata, builds a temporary X509 object from the decrypted PEM to read dates,
 * thumbprint, CN and private-key presence, and asks the operation object for the AMT flags.
 */
namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using MeshServersCommon;
    using MeshServersCommon.UserRoleSystem;
    using MeshServersCommon.UserRoleSystem.Models;
    using MeshServersCommon.UserRoleSystem.Managers;
    using MeshWebCore.Common;
    using MeshWebCore.WebApi.Helpers;

    public class AmtCertificatesRepository : IAmtProvisioningCertificatesRepository
    {
        private readonly ICertificateManager _certificateManager;
        private readonly IAmtCertificateOperation _amtCertificateOperation;

        /// <summary>
        /// Both dependencies are stored as given, without null checks, and every method below
        /// relies on them.
        /// </summary>
        public AmtCertificatesRepository(ICertificateManager certificateManager, IAmtCertificateOperation amtCertificateOperation)
        {
            this._certificateManager = certificateManager;
            this._amtCertificateOperation = amtCertificateOperation;
        }

        /// <summary>
        /// gets all AMT certificates of the caller's tenant
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <returns></returns>
        public List<AmtCertificate> GetAmtCertificates(CallerUserInfo callerInfo)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            if (!callerInfo.tenantId.HasValue)
            {
                // A caller without a tenant fails with the same exception type and the message
                // "tenantId", before the manager is queried.
                throw new ArgumentNullException(nameof(callerInfo), "tenantId");
            }

            Guid tenantId = callerInfo.tenantId.Value;

            List<AmtCertificate> retList = new List<AmtCertificate>();

            List<Certificate> userRoleSystemCertificates;

            userRoleSystemCertificates = this._certificateManager.GetCertificatesByTenantId(tenantId);


            // A null list is treated as a failed query, whereas an empty list simply yields an
            // empty result.
            if (userRoleSystemCertificates == null)
            {
                throw new Exception("Error occurred during call to _certificateManager.GetCertificatesByTenantId with tenantId of " + tenantId.ToString());
            }


            foreach (Certificate cert in userRoleSystemCertificates)
            {
                // If any conversion throws, the exception propagates and no partial list is
                // returned.
                AmtCertificate amtCert = ConvertFromUserRoleModelCertificate(callerInfo, cert);

                retList.Add(amtCert);
            }
            return retList;
        }

        public AmtCertificate GetAmtCertificate(CallerUserInfo callerInfo, int amtCertificateId)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            AmtCertificate retCert = null;

            Certificate cert = this._certificateManager.GetCertificateById(amtCertificateId);

            // Unlike the other lookups, this one does not throw on a missing tenant. Example: a
            // caller in tenant A asking for id 5, which is owned by tenant B, gets null, the same
            // answer as for an id that does not exist.
            if (cert != null && callerInfo.tenantId.HasValue && cert.TenantId == callerInfo.tenantId)
            {
                retCert = this.ConvertFromUserRoleModelCertificate(callerInfo, cert);
            }

            return retCert;
        }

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

            AmtCertificate retCert = null;

            // The tenant is passed to the manager, so any tenant filtering happens there. A
            // thumbprint with no match gives null rather than an exception.
            Certificate cert = this._certificateManager.GetCertificateByThumbprint(thumbprint, callerInfo.tenantId.Value);

            if (cert != null)
            {
                retCert = this.ConvertFromUserRoleModelCertificate(callerInfo, cert);
            }

            return retCert;
        }

        public byte[] ConvertToCer(string pem, bool useMachineKey)
        {
            // This is a direct delegation; the machine-key flag is passed through unchanged.
            return this._amtCertificateOperation.ConvertFromPemToCer(pem, useMachineKey);
        }

        public DeleteStatusEnum DeleteAmtCertificate(Guid tenantId, string name)
        {
            // The server's mesh settings certificate is fetched on each delete and passed to the
            // manager. The manager's status is returned as is.
            X509Certificate2 meshCertificate = ServerSettings.GetMeshSettingsCertificate();
            return this._certificateManager.DeleteCertificate(name, tenantId, meshCertificate);
        }

        /// <summary>
        /// Saves a new AMT cert and/or parent certs from a PFX or combined PFX file into the DB
        /// and returns the saved certificates.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="name"></param>
        /// <param name="password"></param>
        /// <param name="callerInfo"></param>
        /// <returns></returns>
        public List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo)
        {
            // This method passes true as the last argument to SavePfxCertificateInDb, where
            // ImportPfxCertificate passes false. Each returned thumbprint is re-read as a model. A
            // thumbprint that the lookup cannot find leaves a null entry in the list.
            List<AmtCertificate> retSavedCerts = new List<AmtCertificate>();

            //get full list from db and build list to be returned
            retSavedCerts = this._amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, true)
                .Select(thumbprint => GetAmtCertificateByThumbprint(callerInfo, thumbprint)).ToList();
            return retSavedCerts;
        }

        public List<AmtCertificate> ImportPfxCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo)
        {
            List<AmtCertificate> retSavedCerts = this._amtCertificateOperation.SavePfxCertificateInDb(buffer, name, password, callerInfo, false)
                .Select(thumbprint => GetAmtCertificateByThumbprint(callerInfo, thumbprint)).ToList();

            return retSavedCerts;
        }

        public AmtCertificate ImportCerCertificate(byte[] buffer, string name, CallerUserInfo callerInfo)
        {
            // Only a thumbprint comes back from the save, so the model with its computed fields
            // comes from the re-read below.
            string thumbprint = this._amtCertificateOperation.SaveCerCertificateInDb(buffer, name, callerInfo);

            // Make a call to get back the models object, which is easier/safer to return to the UI
            var retval = this.GetAmtCertificateByThumbprint(callerInfo, thumbprint);

            return retval;
        }

        public AmtCertificate ConvertFromUserRoleModelCertificate(CallerUserInfo callerInfo, Certificate usrAmtCertificate)
        {
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }
            if (usrAmtCertificate == null)
            {
                throw new ArgumentNullException(nameof(usrAmtCertificate));
            }

            // Enabled falls back to true when Valid is null. Example: Valid null gives Enabled
            // true, and Valid false gives Enabled false.
            AmtCertificate retAmtCert = new AmtCertificate
            {
                AmtCertificateId = usrAmtCertificate.CertificateId,
                Enabled = usrAmtCertificate.Valid.GetValueOrDefault(true),
                TenantId = usrAmtCertificate.TenantId,
                CreatedBy = usrAmtCertificate.CreatedBy,
                CreatedOn = usrAmtCertificate.CreatedOn,
                ModifiedBy = usrAmtCertificate.ModifiedBy,
                ModifiedOn = usrAmtCertificate.ModifiedOn
            };

            // The variable is declared outside the try so the finally block can reach it. If
            // GetCertObject throws, it is still null when handed to CleanupAndDisposeCert.
            X509Certificate2 x509Cert = null;
            try
            {
                x509Cert = this._amtCertificateOperation.GetCertObject(usrAmtCertificate.DecryptedValue, usrAmtCertificate.CertificateId, callerInfo);

                (bool isAmt, bool inUseByAmtProfile) = this._amtCertificateOperation.GetAmtProperties(x509Cert, usrAmtCertificate.Name, usrAmtCertificate.StrippedName, callerInfo);

                var cnStringSet = CertificateOperations.GetCertificateSubjectAttribute("CN", x509Cert);

                // The CN lookup may return several values or none. The first value is used, and an
                // empty array gives an empty CommonName.
                retAmtCert.CommonName = cnStringSet.Length > 0 ? cnStringSet.First() : string.Empty;

                retAmtCert.Name = usrAmtCertificate.Name;
                retAmtCert.HasPrivateKey = x509Cert.HasPrivateKey;
                // X509Certificate2 reports these dates in local time, so both are converted to
                // UTC.
                retAmtCert.NotAfter = x509Cert.NotAfter.ToUniversalTime();
                retAmtCert.NotBefore = x509Cert.NotBefore.ToUniversalTime();
                // The model carries the decrypted certificate text, not the stored form.
                retAmtCert.Pem = usrAmtCertificate.DecryptedValue;
                retAmtCert.Thumbprint = x509Cert.Thumbprint;
                retAmtCert.IsAmtProvisioningCert = isAmt;
                retAmtCert.InUseByAmtProfile = inUseByAmtProfile;

                // The finally block runs after this return value is built, so the X509 object is
                // released before the caller receives the model. The model holds only the values
                // copied from it.
                return retAmtCert;
            }
            finally
            {
                this._amtCertificateOperation.CleanupAndDisposeCert(x509Cert);
            }
        }

        public bool ExistAmtCertificateByName(string certName, Guid tenantId)
        {
            // This is true whenever the manager returns any certificate for that name in that
            // tenant.
            return this._certificateManager.GetCertificateByName(certName, tenantId) != null;
        }
    }
}
