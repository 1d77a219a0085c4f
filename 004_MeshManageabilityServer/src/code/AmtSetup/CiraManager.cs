/*
 * Prepares a device for CIRA. It clears the device's remote access policies and servers, makes
 * sure a CIRA leaf certificate is in the device's certificate store and mapped to the endpoint in
 * the database, then enables the user-initiated interface for BIOS and OS. Enable runs these steps
 * in that order and stops at the first result other than Completed. Device calls go through two
 * WS-Man wrappers, and certificates are built and disposed through the certificate operations
 * object. Each step logs progress and errors to the central server under the endpoint's slot.
 * CleanEnvironmentDetection, which the cleanup manager also uses, and GetMpsPolicyType are not
 * part of Enable.
 */
using System;
using Intel.Manageability.Cim;
using ManageabilityStack;
using static ManageabilityStack.AmtRemoteAccessAdmin;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshInterface;
using MeshManageabilityServer.code.WsMan;
using MeshServersCommon;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.SoftwareManager;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class CiraManager : ICiraManager
    {
        /// <summary>
        /// Common name used both when issuing the leaf certificate and when searching the device
        /// store for an existing one, so changing it stops earlier certificates from being found
        /// and reused.
        /// </summary>
        public const string CiraCertCommonName = "CIRA Certificate";

        private readonly ICentralManageabilityServer __centralManageabilityServer;
        private readonly IWsManWrapperForTlsAndCerts __wsManWrapperForTlsAndCerts;
        private readonly IWsManWrapperForCira __wsManWrapperForCira;
        private readonly ICertificateOperations __certificateOperations;
        private readonly IMeshDatabase __database;
        private readonly int __slot;
        private readonly byte[] __endpointId;
        private readonly string __endpointString;

        /// <summary>
        /// Only commonData is required, and null commonData throws ArgumentNullException. Each
        /// omitted collaborator gets a default built here, with the two wrappers bound to
        /// commonData.MyAmtSystem.
        /// </summary>
        public CiraManager(AmtSetupCommonData commonData,
            IWsManWrapperForTlsAndCerts wsManWrapperForTlsAndCerts = null,
            IWsManWrapperForCira wsManWrapperForCira = null,
            ICertificateOperations certificateOperations = null,
            IMeshDatabase database = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            __wsManWrapperForTlsAndCerts = wsManWrapperForTlsAndCerts ??
                new WsManWrapperForTlsAndCerts(commonData.MyAmtSystem);
            __wsManWrapperForCira = wsManWrapperForCira ??
                new WsManWrapperForCira(commonData.MyAmtSystem);
            __certificateOperations = certificateOperations ?? new CertificateOperations();
            __database = database ?? new MeshDatabase();
            __centralManageabilityServer = commonData.CentralManageabilityServer;
            __slot = commonData.Slot;
            __endpointId = commonData.EndpointId;
            __endpointString = commonData.EndpointString;
        }

        public AmtSetupResult Enable(AmtStoredCert existingRootCert, out uint ciraCertHandle)
        {
            // The handle stays zero whenever a step before certificate setup fails.
            ciraCertHandle = 0;

            // Each failing step returns its own result code, so the caller can tell which of the
            // four steps stopped the setup.
            var result = RemoveRemoteAccessPolicies();
            if (result != AmtSetupResult.Completed)
            {
                return result;
            }

            result = RemoveRemoteAccessServers();
            if (result != AmtSetupResult.Completed)
            {
                return result;
            }

            result = SetupCiraCertificate(existingRootCert, out ciraCertHandle);
            if (result != AmtSetupResult.Completed)
            {
                return result;
            }

            return EnableUserInitiatedInterface();
        }

        /// <summary>
        /// A leaf is reused only when the device store holds a certificate with the CIRA common
        /// name and the caller also passes a root. If the store query fails, no leaf is found and a
        /// new root and leaf are created. Example: leaf found but existingRootCert null gives a new
        /// pair, and the new handle is returned.
        /// </summary>
        public AmtSetupResult SetupCiraCertificate(AmtStoredCert existingRootCert, out uint ciraCertHandle)
        {
            AmtStoredCert existingCiraLeafCert = null;

            var callingStatus = __wsManWrapperForTlsAndCerts.CertStoreGetCertificates(out var certificates);
            if (callingStatus == AmtCallStatus.SUCCESS)
            {
                // There is no break, so when several certificates match, the last one in the list
                // is used.
                foreach (var certificate in certificates)
                {
                    if (__certificateOperations.GetCertificateCommonName(certificate.Certificate) == CiraCertCommonName)
                    {
                        existingCiraLeafCert = certificate;
                    }
                }
            }

            ciraCertHandle = 0;
            if (existingCiraLeafCert != null && existingRootCert != null)
            {
                ciraCertHandle = existingCiraLeafCert.Handle;
                // Reuse still writes the database map from this leaf's key hash to the endpoint.
                BindCiraLeafCertToEndpoint(existingCiraLeafCert.Certificate);
            }
            else
            {
                var result = CreateAndAddNewCiraCertificates(out var newCertHandle);
                if (result != AmtSetupResult.Completed)
                {
                    return result;
                }
                ciraCertHandle = newCertHandle;
            }

            return AmtSetupResult.Completed;
        }

        /// <summary>
        /// Returns SpecifiedServer only when the profile and its IpSettings are both non-null and
        /// SharedStaticIp is true. A null profile or null settings gives Anyone.
        /// </summary>
        public MpsPolicyType GetMpsPolicyType(AMTProfile amtProfile)
        {
            if (amtProfile == null || amtProfile.IpSettings == null || !amtProfile.IpSettings.SharedStaticIp)
            {
                return MpsPolicyType.Anyone;
            }

            return MpsPolicyType.SpecifiedServer;
        }

        /// <summary>
        /// Lists the policies, then removes each one. Only a failed listing or a thrown exception
        /// yields CannotRemoveRemoteAccessPolicies. A null list counts as nothing to remove and
        /// returns Completed.
        /// </summary>
        public AmtSetupResult RemoveRemoteAccessPolicies()
        {
            try
            {
                __centralManageabilityServer.State(EventSeverity.Information, __slot,
                    "Removing remote access policies : " + __endpointString + ".");

                var callStatus = __wsManWrapperForCira.GetRemoteAccessPolicies(out var policies);
                if (callStatus != AmtCallStatus.SUCCESS)
                {
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        $"Failed to GetRemoteAccessPolicies. Status = {callStatus} : {__endpointString}.");
                    return AmtSetupResult.CannotRemoveRemoteAccessPolicies;
                }

                if (policies == null)
                {
                    return AmtSetupResult.Completed;
                }

                foreach (var policy in policies)
                {
                    __wsManWrapperForCira.RemoveRemoteAccessPolicy(policy);
                }

                return AmtSetupResult.Completed;
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Failed to remove remote access policies : " + __endpointString + ".", ex);
                return AmtSetupResult.CannotRemoveRemoteAccessPolicies;
            }
        }

        /// <summary>
        /// Same pattern as policy removal: a failed listing or any exception gives
        /// CannotRemoveRemoteAccessServers, and a null list returns Completed.
        /// </summary>
        public AmtSetupResult RemoveRemoteAccessServers()
        {
            try
            {
                __centralManageabilityServer.State(EventSeverity.Information, __slot,
                    "Removing remote access servers : " + __endpointString + ".");

                var callStatus = __wsManWrapperForCira.GetRemoteAccessServers(out var servers);
                if (callStatus != AmtCallStatus.SUCCESS)
                {
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        $"Failed to GetRemoteServers. Status = {callStatus} : {__endpointString}.");
                    return AmtSetupResult.CannotRemoveRemoteAccessServers;
                }

                if (servers == null)
                {
                    return AmtSetupResult.Completed;
                }

                foreach (var server in servers)
                {
                    __wsManWrapperForCira.RemoveRemoteAccessServer(server);
                }

                return AmtSetupResult.Completed;
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Failed to remove remote access servers : " + __endpointString + ".", ex);
                return AmtSetupResult.CannotRemoveRemoteAccessServers;
            }
        }

        /// <summary>
        /// Passes the wrapper's status through unchanged and turns any exception into
        /// INTERNAL_ERROR, so callers only ever see a status code.
        /// </summary>
        public AmtCallStatus CleanEnvironmentDetection()
        {
            try
            {
                __centralManageabilityServer.State(
                    EventSeverity.Information, __slot, "Disable environment detection : " + __endpointString + ".");

                return __wsManWrapperForCira.CleanEnvironmentDetection();
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Failed to clean environment detection : " + __endpointString + ".", ex);
                return AmtCallStatus.INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Interface 0 is the BIOS side and 1 the OS side, as the log text shows. BIOS is enabled
        /// first, and a BIOS failure returns without trying the OS. There is no exception handling
        /// here, so wrapper exceptions reach the caller.
        /// </summary>
        public AmtSetupResult EnableUserInitiatedInterface()
        {
            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Enabling user remote access activation : " + __endpointString + ".");

            var callStatus = __wsManWrapperForCira.EnableUserInitiatedInterface(0, true);
            if (callStatus != AmtCallStatus.SUCCESS)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    $"Failed at EnableUserInitiatedInterface for BIOS. Status = {callStatus} : {__endpointString}.");
                return AmtSetupResult.CannotEnableUserInitiatedInterfaceForBios;
            }

            callStatus = __wsManWrapperForCira.EnableUserInitiatedInterface(1, true);
            if (callStatus == AmtCallStatus.SUCCESS)
            {
                return AmtSetupResult.Completed;
            }

            __centralManageabilityServer.State(EventSeverity.Error, __slot,
                $"Failed at EnableUserInitiatedInterface for OS. Status = {callStatus} : {__endpointString}.");
            return AmtSetupResult.CannotEnableUserInitiatedInterfaceForOs;
        }

        /// <summary>
        /// Creates a new root, issues a leaf signed by it, maps the leaf to the endpoint, then adds
        /// root and leaf to the device. Both certificates are disposed in finally on every path,
        /// including success, so neither may be used after return. The leaf key reaches the device
        /// as the byte array obtained before disposal.
        /// </summary>
        private AmtSetupResult CreateAndAddNewCiraCertificates(out uint certHandle)
        {
            certHandle = 0;
            X509Certificate2 rootCert = null;
            X509Certificate2 leafCert = null;
            try
            {
                rootCert = CreateCiraRootCertificate();
                if (rootCert == null)
                {
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        "Unable to create CIRA root certificate : " + __endpointString + ".");
                    return AmtSetupResult.CannotCreateCiraRootCert;
                }

                byte[] privateKey;
                (leafCert, privateKey) = IssueCiraLeafCertificate(rootCert);
                if (leafCert == null || privateKey == null)
                {
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        "Unable to issue CIRA leaf certificate : " + __endpointString + ".");
                    return AmtSetupResult.CannotCreateCiraLeafCert;
                }

                // The database map is written before the device calls, so it exists even when
                // adding the leaf later fails.
                BindCiraLeafCertToEndpoint(leafCert);

                // A failed root add is only logged; the leaf add alone decides the result.
                AddCiraRootCertToAmt(rootCert);

                var (success, handle) = AddCiraLeafCertToAmt(leafCert, privateKey);
                // The handle is passed out even when success is false.
                certHandle = handle;
                return !success ? AmtSetupResult.CannotAddCiraLeafCertToAmt : AmtSetupResult.Completed;
            }
            finally
            {
                __certificateOperations.CleanUpPrivateKeyAndDisposeCert(leafCert);
                __certificateOperations.CleanUpPrivateKeyAndDisposeCert(rootCert);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when creation fails, and the caller turns null into
        /// CannotCreateCiraRootCert.
        /// </summary>
        private X509Certificate2 CreateCiraRootCertificate()
        {
            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Creating CIRA root certificate : " + __endpointString + ".");

            try
            {
                var rootCertProperties = new CertificateOperations.CertificateCreationProperties
                {
                    CommonName = "CIRA Root Certificate",
                    OrgName = "CIRA Root Certificate",
                    OrgUnitName = string.Empty,
                    CountryCode = "US",
                    SigAlg = CertificateOperations.SignatureAlgorithm.SHA256,
                    KeyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
                    IsCaCert = false,
                    KeySize = 3072,
                    IsThisEmaRootCert = false
                };
                return __certificateOperations.CreateSelfSignedCertificate(rootCertProperties);
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Error while creating CIRA root certificate : " + __endpointString + ".", ex);
            }

            return null;
        }

        /// <summary>
        /// On any exception the partly built certificate is disposed and both values come back
        /// null, which the caller maps to CannotCreateCiraLeafCert. The leaf gets a 2048-bit key
        /// and is signed with SHA-256 by the given root.
        /// </summary>
        private (X509Certificate2, byte[]) IssueCiraLeafCertificate(X509Certificate2 rootCert)
        {
            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Issuing CIRA certificate : " + __endpointString + ".");

            X509Certificate2 cert = null;
            byte[] privKey;
            try
            {
                cert = __certificateOperations.IssueSignedCertificate(
                    rootCert,
                    CiraCertCommonName,
                    null,
                    "Intel(R) Client Setup Certificate",
                    "US",
                    2048,
                    CertificateOperations.IssueCertType.Generic,
                    CertificateOperations.SignatureAlgorithm.SHA256);
                privKey = __certificateOperations.GetPkcs1PrivateKeyFromCertificate(cert);
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Error while creating CIRA certificate : " + __endpointString + ".", ex);
                __certificateOperations.CleanUpPrivateKeyAndDisposeCert(cert);
                cert = null;
                privKey = null;
            }

            return (cert, privKey);
        }

        /// <summary>
        /// Used for both reused and newly created leaf certificates. It only writes the
        /// key-hash-to-endpoint map and makes no device call.
        /// </summary>
        private void BindCiraLeafCertToEndpoint(X509Certificate2 cert)
        {
            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Binding CIRA certificate : " + __endpointString + ".");

            __database.AddAmtCertMap(MeshUtils.GetKeyHash(cert), __endpointId);
        }

        private void AddCiraRootCertToAmt(X509Certificate2 rootCert)
        {
            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Adding CIRA root and CIRA certificates : " + __endpointString);

            // Logging comes before this null check, so a null root still logs the add message but
            // does nothing else.
            if (rootCert == null)
            {
                return;
            }

            var callStatus = __wsManWrapperForTlsAndCerts.CertStoreAddTrustedRootCertificate(rootCert);
            // DUPLICATE is handled the same as SUCCESS and logs nothing; any other status is
            // logged and the flow goes on.
            switch (callStatus)
            {
                case AmtCallStatus.SUCCESS:
                case AmtCallStatus.DUPLICATE:
                    break;
                default:
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        $"CertStoreAddTrustedRootCertificate = {callStatus} : {__endpointString}.");
                    break;
            }
        }

        /// <summary>
        /// DUPLICATE counts as success here too, so a leaf already present yields true with
        /// whatever handle the wrapper returned.
        /// </summary>
        private (bool, uint) AddCiraLeafCertToAmt(X509Certificate2 cert, byte[] privateKey)
        {
            var callStatus = __wsManWrapperForTlsAndCerts.CertStoreAddCertificate(cert, privateKey,
                out var ciraCertHandle, out CimReference _);
            if (callStatus == AmtCallStatus.SUCCESS || callStatus == AmtCallStatus.DUPLICATE)
            {
                return (true, ciraCertHandle);
            }

            __centralManageabilityServer.State(EventSeverity.Error, __slot,
                $"CertStoreAddCertificate = {callStatus} : {__endpointString}.");
            return (false, ciraCertHandle);
        }
    }
}
