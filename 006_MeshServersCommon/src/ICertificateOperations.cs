/*
 * Declares the certificate operations contract: checking issuance and CRL revocation, building
 * CSRs, issuing and self-signing certificates, and finding, saving and removing certificates in
 * the machine and root stores. A second namespace block holds enums and structs that mirror the
 * Windows service failure-action configuration. The structs use sequential layout, so their fields
 * marshal to native code in declaration order.
 */
namespace MeshServersCommon {
    using CERTENROLLLib;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using static CertificateOperations;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Asn1.X500;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1;

    public interface ICertificateOperations {
        bool IsCertIssuedByRoot(X509Certificate2 cert, X509Certificate2 root);

        ValidationStatus GetCertificateStatusWithCRL(X509Certificate2 cert, X509Certificate2 root, byte[] crl);

        /// <summary>
        /// Callers that omit publicKey pass null and those that omit addAlternativeNames get true;
        /// extras is keyed by CommonNameTypes, the same enum type as designatedSubject.
        /// </summary>
        string GenerateNullCsr(string distinguishedName, Dictionary<code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings.CommonNameTypes, string> extras, string templateName, code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings.CommonNameTypes designatedSubject, byte[] publicKey = null, bool addAlternativeNames = true);

        bool IsRevoked(byte[] crlBytes, X509Certificate2 certificate);

        byte[] GetCrl();

        void CheckSettingsCertificateIsValid(byte[] crl);

        X509Certificate2 GetX509Certificate2FromMachineStore(string commonName);

        GetCertificateFromStoreReturn GetX509Certificate2FromMachineStoreUsingThumbprint(string thumbprint);

        X509Certificate2 IssueSignedCertificate(X509Certificate2 rootCertificate, string commonName, string[] dnsNames, string orgName, string countryCode, int keySize, IssueCertType certType, SignatureAlgorithm sigAlg);

        X509Certificate2 CreateSelfSignedCertificate(CertificateCreationProperties certificateCreationProperties, X509Certificate2 existingCert = null);

        /// <summary>
        /// The outcome comes back as a CertificateInMachineStoreError value rather than a bool, so
        /// callers inspect that value to see what happened.
        /// </summary>
        CertificateInMachineStoreError SaveCertificateInMachineStore(X509Certificate2 cert, bool addIisAccount, bool removePrivateKey);

        FixEMACertificateACLInMachineStoreError FixEmaCertAclInMachineStore(X509Certificate2 cert, bool addIisAccount);

        List<X509Certificate2> GetCertsStartingWithPrefix(string startingCertName);

        (string CommonName, string[] SubjectAlternateNames) GetCommonNameAndSubjectAlternateNamesFromCertificate(X509Certificate2 cert);

        string CleanUpPrivateKeyAndDisposeCert(X509Certificate2 cert, bool forceSkipped = false);

        byte[] GetPkcs1PrivateKeyFromCertificate(X509Certificate2 certificate);

        CertificateInMachineStoreError RemoveEmaRootCertificatesFromMachineStore();

        CertificateInMachineStoreError RemoveCertificateFromMachineStore(X509Certificate2 cert);

        List<X509Certificate2> FindEmaRootCertificatesFromLocalMachineTrustedRootStore();

        bool IsSelfSignedCertificate(X509Certificate2 cert);

        string GetCertificateCommonName(X509Certificate2 cert);

        bool IsAmtActivationCert(X509Certificate2 cert);

        X509Certificate2 GetCertificateObjectFromCertificateString(string str, bool useMachineKeySet);

        /// <summary>
        /// The result is an index into the passed array, so the leaf is read as certs[result].
        /// </summary>
        int FindLeafCertIndex(X509Certificate2[] certs);

        void AddCertificateToRootStore(X509Certificate2 certificate);

        X509Certificate2 GetCertificateFromRootStoreByThumbprint(string thumbprint);

        void RemoveCertificateFromRootStore(X509Certificate2 certificate);
    }

}
namespace MeshServersCommon {
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The uint base type lets these values marshal as the 4-byte unsigned field declared on
    /// SC_ACTION.Type.
    /// </summary>
    internal enum SC_ACTION_TYPE : uint {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3,
    }

    /// <summary>
    /// Type then Delay, each marshalled as a 4-byte unsigned value, giving one native action record
    /// per instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SC_ACTION {
        [MarshalAs(UnmanagedType.U4)]
        public SC_ACTION_TYPE Type;

        [MarshalAs(UnmanagedType.U4)]
        public uint Delay;
    }

    /// <summary>
    /// LPStr fields make this marshal as the ANSI form of the native failure-actions structure;
    /// lpsaActions is a raw pointer to cActions SC_ACTION records, which the caller has to allocate
    /// and fill before passing it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SERVICE_FAILURE_ACTIONS {
        [MarshalAs(UnmanagedType.U4)]
        public uint dwResetPeriod;

        [MarshalAs(UnmanagedType.LPStr)]
        public String lpRebootMsg;

        [MarshalAs(UnmanagedType.LPStr)]
        public String lpCommand;

        [MarshalAs(UnmanagedType.U4)]
        public uint cActions;

        public IntPtr lpsaActions;
    }

    /// <summary>
    /// Flags lets these rights be OR-combined; SERVICE_ALL_ACCESS ORs 0x000F0000 with every listed
    /// right (0x1 through 0x100, together 0x1FF), giving 0x000F01FF.
    /// </summary>
    [Flags]
    internal enum ServiceAccessRights {
        SERVICE_QUERY_CONFIG = 0x00000001,
        SERVICE_CHANGE_CONFIG = 0x00000002,
        SERVICE_QUERY_STATUS = 0x00000004,
        SERVICE_ENUMERATE_DEPENDENTS = 0x00000008,
        SERVICE_START = 0x00000010,
        SERVICE_STOP = 0x00000020,
        SERVICE_PAUSE_CONTINUE = 0x00000040,
        SERVICE_INTERROGATE = 0x00000080,
        SERVICE_USER_DEFINED_CONTROL = 0x00000100,
        SERVICE_ALL_ACCESS = (0x000F0000 | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL)
    }

    /// <summary>
    /// Levels choosing which kind of service configuration a call reads or writes; level 2 matches
    /// the SERVICE_FAILURE_ACTIONS struct.
    /// </summary>
    internal enum ServiceConfig2InfoLevel {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2
    }
}
