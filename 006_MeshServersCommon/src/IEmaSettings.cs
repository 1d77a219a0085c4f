/*
 * Declares access to stored settings and certificates: fetching certificates by setting name,
 * target name or as the root, each by default with its private key, and reading setting values
 * either decrypted, optionally with a supplied certificate, or without decryption.
 */
namespace MeshServersCommon {
    using System.Collections;
    using System.Data.SqlClient;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using code;

    using NLog;
    using NetworkInformation = System.Net.NetworkInformation;

    public interface IEmaSettings {
        X509Certificate2 GetCertificateFromDatabase(string settingName, bool includePrivateKey = true);

        X509Certificate2 GetTargetCertByNameFromDatabase(string certName, bool includePrivateKey = true);

        X509Certificate2 GetEmaRootCert(bool includePrivateKey = true);

        X509Certificate2 GetSettingsCertificate();

        Hashtable GetCertificateStringFromSecureSettings();

        X509Certificate2 CreateCertificateObjectFromCertString(string certString, bool includePrivateKey = true);

        /// <summary>
        /// The bool reports success while the value comes back through the out parameters;
        /// cryptoCert is null when the caller omits it.
        /// </summary>
        bool GetSettings(string name, int type, out string valStr, out int valInt, X509Certificate2 cryptoCert = null);

        bool GetSettingWithoutDecrypt(string name, int type, out string valStr, out int valInt);

        string GetSettingValueFromKey(string settingString, string key);

        void DisposeCertificateObject(X509Certificate2 cert);
    }
}
