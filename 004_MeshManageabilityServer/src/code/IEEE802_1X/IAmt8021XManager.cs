/*
 * AMT-side 802.1X operations: wired enable and disable, wireless 802.1X settings, Wi-Fi profile
 * removal, key pair and certificate signing request creation, reading 802.1X certificates from
 * firmware, and adding or removing certificates in the device store. The two add methods return a
 * CimReference and report the call status through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public interface IAmt8021XManager
    {
        string ComputerNameAndId { get; set; }
        void DisableWiredIeee8021X();
        void RemoveAllWifiProfiles();
        void ConfigureWiredIeee8021X(Ieee8021XSettings settings, NetworkCredential clientCredential, CimReference rootCertificate, CimReference clientCertificate);
        CIM_IEEE8021xSettings GetWirelessConfigIeee8021X(Ieee8021XSettings settings, NetworkCredential clientCredential);
        /// <summary>
        /// Returns the same tuple type that GetCertSignedRequest takes as keyTuple.
        /// </summary>
        Tuple<byte[], CimReference> CreateKeyPair();

        /// <summary>
        /// Produces the request as a string; addAlternativeNames is true when omitted.
        /// </summary>
        string GetCertSignedRequest(ClientCertificateProfile clientCertificateProfile, ActiveDirectoryComputerObject amtComputer, Dictionary<IEEE8021xSettings.CommonNameTypes, string> certFields, Tuple<byte[], CimReference> keyTuple, bool addAlternativeNames = true);

        CimReference AddTrustedRootCertificateToCertStore(X509Certificate2 certificate, out AmtCallStatus status);
        CimReference AddCertificateToCertStore(X509Certificate2 certificate, IEEE8021xSettings.CertificateSource source, out AmtCallStatus status);
        void RemoveCertificateFromAmt(string thumbprint, Ieee8021XService.Ieee8021XCertificateType certificateType);

        void InitWsManClient(AmtConnectionInfo connInfo);
        /// <summary>
        /// Each list item pairs two CertificateData values read from firmware.
        /// </summary>
        List<Tuple<CertificateData, CertificateData>> Get8021XCertificatesFromFw();
        void ReplaceAmtSystem(AmtSystem system);
    }
}
