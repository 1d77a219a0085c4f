/*
 * Declares certificate handling for AMT: saving PFX or CER uploads to the database for a caller,
 * loading an X509Certificate2, reading two AMT flags from a certificate, converting PEM to CER,
 * and disposing certificates.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.Common
{
    public interface IAmtCertificateOperation
    {
        List<string> SavePfxCertificateInDb(byte[] buffer, string leafCertName, string password, CallerUserInfo callerInfo, bool checkIfAmtActivationCert = true);
        string SaveCerCertificateInDb(byte[] buffer, string certName, CallerUserInfo callerInfo);
        X509Certificate2 GetCertObject(string certString, int certId, CallerUserInfo callerInfo);
        (bool, bool)GetAmtProperties(X509Certificate2 cert, string certName, string certStrippedName, CallerUserInfo callerInfo);
        byte[] ConvertFromPemToCer(string pem, bool useMachineKey);
        void CleanupAndDisposeCert(X509Certificate2 cert);
    }
}
