/*
 * Declares the certificate services the AMT certificate repository relies on: parsing stored PEM
 * text into an X509Certificate2, a cleanup call for each parsed certificate, reading its AMT
 * flags, converting PEM to CER bytes, and saving PFX or CER uploads.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.Common
{
    public interface IAmtCertificateOperation
    {
        X509Certificate2 GetCertObject(string pem, int amtCertificateId, CallerUserInfo callerInfo);
        void CleanupAndDisposeCert(X509Certificate2 pCert);
        (bool isAmtActivationCert, bool isInProvisioningCertStorage) GetAmtProperties(X509Certificate2 pCert, string inputName, string inputStrippedName, CallerUserInfo callerInfo);
        byte[] ConvertFromPemToCer(string pem, bool useMachineKey);
        /// <summary>
        /// The repository treats each returned string as a thumbprint and looks the saved
        /// certificate up by it.
        /// </summary>
        List<string> SavePfxCertificateInDb(byte[] fileBuffer, string inputName, string password, CallerUserInfo userInfo, bool useMachineKey);
        string SaveCerCertificateInDb(byte[] fileBuffer, string inputName, CallerUserInfo callerInfo);
    }
}
