/*
 * Validates a device's TLS certificate chain in stages, using certificates the caller supplies. It
 * rebuilds the chain from a copy and requires the top element's SHA-384 hash to match an accepted
 * root constant. When a hash is supplied, it also requires an intermediate whose truncated SHA-256
 * hash matches it. If settings enable revocation checking, the chain is split at the highest
 * non-root certificate whose CRL distribution point names a CRL issuer: from the element above it
 * upward, the chain is rebuilt in the platform's offline revocation mode, and that certificate and
 * all below it are checked against downloaded CRLs verified with BouncyCastle. Settings live in
 * one static object shared by all instances, and downloaded CRLs are cached statically by URL.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.SoftwareManager;
using ManageabilityStack.WSMAN.Framework;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Intel.Manageability.WSManagement
{
    public class AmtTlsCertValidator
    {
        /// <summary>
        /// Each constant is compared case-insensitively with the hex SHA-384 hash of the caller's
        /// last chain element; the preprod value is accepted only while DebugOnDieCaEnabled is set.
        /// </summary>
        private const string PROD_ONDIE_CA_ROOT_CERTIFICATE_HASH = "9a9cfc92706207eefd0d804b78e87259f489242b0b7b6029f4965e7c602dc2462b925deb71e63962c20c698010da748c";
        private const string PREPROD_ONDIE_CA_ROOT_CERTIFICATE_HASH = "9f18c1b038bdf6474b7cd05dd5eccede467e56c2665641b4ed9906ee07193fd73961e153eb90034070b43ae87e147ed4";

        /// <summary>
        /// Serializes the first creation of the shared settings object and later refreshes of it.
        /// </summary>
        private static readonly object ServerSettingsLock = new object();
        /// <summary>
        /// Runs during type initialization while the field is still null, so the getter creates the
        /// settings and blocks until their async load completes.
        /// </summary>
        private static ManageabilityServerSettings _manageabilityServerSettings = GetManageabilityServerSettings();
        private readonly IEmaUtils _emaUtils = new EmaUtils();
        /// <summary>
        /// Maps a CRL URL string to a parsed X509Crl; every read and write in CheckIfRevoked
        /// happens under a lock on this table.
        /// </summary>
        private static readonly Hashtable CrlCache = new Hashtable();

        /// <summary>
        /// This is static TLS Cert Validation implementation that starts from the leaf and navigates upwards until the trusted root.
        /// This isn't the typical way it works, but we need to have dynamic control over the CRL and to also verify the chain ends in the on-die-ca
        /// </summary>
        /// <param name="certificate">The leaf certificate</param>
        /// <param name="chain">The cert chain for the intermediate certs</param>
        /// <param name="romCaHash">Hash of the rom ca we check the chain includes for anti replay protection</param>
        public void ValidateAmtTlsCert(X509Certificate certificate, X509Chain chain, string romCaHash)
        {
            if (chain == null)
            {
                // Rejected before any element is indexed.
                throw new AmtTlsCertValidationException("Cert chain is null");
            }

            // Index of the caller's top element, which must be the accepted root; later steps
            // index the caller's chain, not the rebuilt copy.
            var lastCert = chain.ChainElements.Count - 1;
            using (var leaf = new X509Certificate2(certificate))
            {
                // Building into a fresh chain leaves the caller's chain unchanged, so its indices
                // stay stable for the hash and CRL steps.
                var chainCopy = CreateChainCopy(chain);
                // Structural pass without revocation; any status entry at all, not only a failed
                // Build, makes this throw.
                ValidateCertAndChainStatus(chainCopy, leaf, X509RevocationMode.NoCheck);
                if (!IsLastCertHashValid(_emaUtils.ByteArrayToHex(chain.ChainElements[lastCert].Certificate.GetCertHash(HashAlgorithmName.SHA384))))
                {
                    throw new AmtTlsCertValidationException("Error with trusted root.");
                }

                // A null, blank or all-zero value skips the intermediate hash match entirely.
                if (!IsNullOrAllZeroHash(romCaHash))
                {
                    SearchUpidElement(lastCert, chainCopy, romCaHash);
                }

                // With CRL checking off or debug mode on, passing the structural, root and hash
                // checks is enough.
                if (!_manageabilityServerSettings.EnableProvisioningTlsCertCrlCheck || _manageabilityServerSettings.DebugOnDieCaEnabled)
                {
                    return;
                }

                // A result of -1 means no certificate below the root names a CRL issuer, so the
                // CRL download stage is skipped.
                var indirectCertLevel = VerifyDirectCertificates(chain, chainCopy, lastCert);
                if (indirectCertLevel >= 0)
                {
                    ValidateIndirectCertificates(chain, indirectCertLevel);
                }
            }
        }

        private static ManageabilityServerSettings GetManageabilityServerSettings()
        {
            lock (ServerSettingsLock)
            {
                // Checked under the lock so concurrent first calls create and load only one
                // settings object.
                if (_manageabilityServerSettings == null)
                {
                    _manageabilityServerSettings = new ManageabilityServerSettings();
                    _manageabilityServerSettings.GetServerSettingsAsync().Wait();
                }
                return _manageabilityServerSettings;
            }
        }

        public static void GetLatestManageabilityServerSettings()
        {
            lock (ServerSettingsLock)
            {
                // Refreshes the shared object in place, so later validations read the new values
                // without replacing the reference.
                _manageabilityServerSettings.GetServerSettings();
            }
        }

        private void SearchUpidElement(int lastCert, X509Chain chainCopy, string romCaHash)
        {
            // Only elements strictly between the leaf and the root are tried. With lastCert = 3,
            // indices 1 and 2 are compared, and the throw happens when index 2 also fails to
            // match.
            for (var i = 1; i < lastCert; i++)
            {
                // The hex of the first 20 bytes of the SHA-256 hash must equal romCaHash exactly,
                // including letter case, as ByteArrayToHex formats it.
                if (_emaUtils.ByteArrayToHex(chainCopy.ChainElements[i].Certificate.GetCertHash(HashAlgorithmName.SHA256).Take(20).ToArray()) == romCaHash)
                {
                    break;
                }
                if (i == lastCert - 1)
                {
                    throw new AmtTlsCertValidationException("Error with UPID validation");
                }
            }
        }

        private static int VerifyDirectCertificates(X509Chain chain, X509Chain chainCopy, int lastCert)
        {
            try
            {
                var indirectCertLevel = -1;
                // Scans downward from just below the root and stops at the first certificate with
                // a CRL issuer. For leaf(0), 1, 2, root(3) with only element 1 qualifying, it
                // returns 1.
                for (var i = lastCert - 1; i >= 0; i--)
                {
                    if (ParseCrlUrlAndCheckCrlIssuer(chain.ChainElements[i].Certificate).Item2)
                    {
                        indirectCertLevel = i;
                        break;
                    }
                }
                // Builds upward from the element above the split. In that example this is element
                // 2; with -1 it is the leaf.
                ValidateCertAndChainStatus(chainCopy, chain.ChainElements[indirectCertLevel + 1].Certificate, X509RevocationMode.Offline);
                return indirectCertLevel;
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"Error parsing the CRL URL out of the cert. {e.Message}", EventSeverity.Error);
                // A missing CRL extension and a failed offline build both end here with the same
                // parsing message; only the trace keeps the original text.
                throw new AmtTlsCertValidationException("Error parsing the CRL URL out of the cert");
            }
        }

        private void ValidateIndirectCertificates(X509Chain chain, int indirectCertLevel)
        {
            var chainIndex = indirectCertLevel;

            // Walks from the split down to the leaf, and every certificate on the way must name a
            // CRL issuer.
            while (chainIndex >= 0)
            {
                try
                {
                    var (crlUrl, hasCrlIssuer) = ParseCrlUrlAndCheckCrlIssuer(chain.ChainElements[chainIndex].Certificate);

                    if (hasCrlIssuer)
                    {
                        CheckIfRevoked(chain.ChainElements[chainIndex].Certificate, chain, crlUrl);
                    }
                    else
                    {
                        throw new AmtTlsCertValidationException($"No CRL issuer found for Level {chainIndex} cert");
                    }
                }
                catch (Exception e)
                {
                    // A revoked certificate or a failed CRL download is also reported with this
                    // parsing message.
                    MeshLogger.Trace($"Error parsing the CRL URL out of the cert. {e.Message}", EventSeverity.Error);
                    throw new AmtTlsCertValidationException("Error parsing the CRL URL out of the cert");
                }

                chainIndex--;
            }
        }

        private X509Chain CreateChainCopy(X509Chain chain)
        {
            var chainCopy = new X509Chain();

            foreach (X509ChainElement item in chain.ChainElements)
            {
                // Only ExtraStore is filled, so the rebuild draws on the caller's certificates
                // plus whatever the platform's default stores supply.
                chainCopy.ChainPolicy.ExtraStore.Add(item.Certificate);
            }

            return chainCopy;
        }

        private void CheckIfRevoked(X509Certificate2 cert, X509Chain chain, string crlUrl)
        {
            X509Crl crlFile = null;
            lock (CrlCache)
            {
                if (CrlCache.ContainsKey(crlUrl))
                {
                    crlFile = (X509Crl)CrlCache[crlUrl];
                    // Once a cached list is past its next-update time, it is dropped and
                    // downloaded again.
                    if (crlFile.NextUpdate.Value < DateTime.UtcNow)
                    {
                        CrlCache.Remove(crlUrl);
                        crlFile = null;
                    }
                }
            }

            if (crlFile == null)
            {
                // The download happens outside the lock, so two threads may fetch the same URL,
                // and the last one to finish is stored.
                crlFile = DownloadAndVerifyCrlFile(crlUrl, chain);
                if (crlFile == null)
                {
                    throw new AmtTlsCertValidationException("Could not get CRL file and verify it");
                }

                lock (CrlCache)
                {
                    CrlCache[crlUrl] = crlFile;
                }
            }

            // The certificate is reparsed into the BouncyCastle type that IsRevoked takes.
            var cert1 = new X509CertificateParser().ReadCertificate(cert.GetRawCertData());
            if (crlFile.IsRevoked(cert1))
            {
                throw new AmtTlsCertValidationException("Certificate revoked");
            }
        }

        private static (string crlUrl, bool hasCrlIssuer) ParseCrlUrlAndCheckCrlIssuer(X509Certificate2 cert)
        {
            var crlDistributionPoints = cert.Extensions[X509Extensions.CrlDistributionPoints.Id];
            if (crlDistributionPoints != null)
            {
                // Only the first distribution point and its first general name are read.
                var distPoint = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(crlDistributionPoints.RawData)).GetDistributionPoints()[0];
                var generalNames = (GeneralNames)distPoint.DistributionPointName.Name;
                var hasCrlIssuer = distPoint.CrlIssuer != null;
                // The name is read as a DER string, so the URL is its string value.
                return (((DerStringBase)generalNames.GetNames()[0].Name).GetString(), hasCrlIssuer);
            }

            throw new AmtTlsCertValidationException("Couldn't find CRL extension");
        }

        private X509Crl DownloadAndVerifyCrlFile(string crlUrl, X509Chain chain)
        {
            X509Crl crlFile;
            try
            {
                byte[] webServerResponse;

                using (var webClient = new WebClient())
                {
                    // Any network or parse failure is logged and turns into null, which the caller
                    // reports as an exception.
                    webServerResponse = webClient.DownloadData(crlUrl);
                }

                var parser = new X509CrlParser();
                crlFile = parser.ReadCrl(webServerResponse);
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"Unable to successfully download CRL file {crlUrl}. {e.Message}", EventSeverity.Error);
                crlFile = null;
            }

            if (crlFile == null)
            {
                return null;
            }

            // The list is accepted if its signature verifies under the public key of a
            // certificate above the leaf whose subject is the list's issuer; a failed key is skipped.
            foreach (X509ChainElement item in chain.ChainElements)
            {
                try
                {
                    var cert = new X509CertificateParser().ReadCertificate(item.Certificate.RawData);
                    if (item.Certificate.Thumbprint == chain.ChainElements[0].Certificate.Thumbprint || !cert.SubjectDN.Equivalent(crlFile.IssuerDN))
                    {
                        continue;
                    }
                    crlFile.Verify(cert.GetPublicKey());
                    return crlFile;
                }
                catch
                {
                    continue;
                }
            }

            MeshLogger.Trace($"Unable to validate download CRL file from {crlUrl}, rejecting file.", EventSeverity.Error);
            return null;
        }

        private static bool IsLastCertHashValid(string hash)
        {
            if (_manageabilityServerSettings.DebugOnDieCaEnabled)
            {
                return hash.Equals(PROD_ONDIE_CA_ROOT_CERTIFICATE_HASH, StringComparison.OrdinalIgnoreCase) || hash.Equals(PREPROD_ONDIE_CA_ROOT_CERTIFICATE_HASH, StringComparison.OrdinalIgnoreCase);
            }
            return hash.Equals(PROD_ONDIE_CA_ROOT_CERTIFICATE_HASH, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNullOrAllZeroHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
            {
                return true;
            }

            // Strips spaces, line breaks and every "0x" before matching. For example, "0x00 00"
            // becomes "0000" and counts as all zero, while "00A0" does not.
            var sanitizedHexString = hash.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("0x", "");
            const string pattern = @"^0+$";
            var result = Regex.IsMatch(sanitizedHexString, pattern);
            return result;
        }

        private static void ValidateCertAndChainStatus(X509Chain chainCopy, X509Certificate2 certificate, X509RevocationMode revocationMode)
        {
            // The mode stays set on the shared copy, so the next call on the same copy sets it
            // again before building.
            chainCopy.ChainPolicy.RevocationMode = revocationMode;
            if (!chainCopy.Build(certificate))
            {
                throw new AmtTlsCertValidationException("Error with cert chain");
            }

            if (chainCopy.ChainStatus.Length > 0)
            {
                foreach (X509ChainStatus status in chainCopy.ChainStatus)
                {
                    MeshLogger.Trace($"Chain status: {status.StatusInformation}", EventSeverity.Error);
                }
                throw new AmtTlsCertValidationException("Error with cert status.");
            }
        }
    }
}
