/*
 * Collects the Active Directory computer names and 802.1X certificate sets for a setup, keeping
 * each one only once. Certificate sets are stored as JSON text in a string set, so two sets with
 * equal field values collapse into one entry. GetCertSets turns that text back into objects.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace MeshServersCommon.code.Manageability.AMT.Model {
    public class Amt8021XSetup {
        public HashSet<string> AdComputerNames { get; }
        /// <summary>
        /// Equality is by serialized text and is case-sensitive, so two sets whose thumbprints
        /// differ only in letter case stay as separate entries.
        /// </summary>
        public HashSet<string> CertificateSets { get; }
        public Amt8021XSetup() {
            AdComputerNames = new HashSet<string>();
            CertificateSets = new HashSet<string>();
        }

        public void AddUniqueAdComputerFullName(string name) {
            AdComputerNames.Add(name);
        }

        public void AddUniqueCertSet(Amt8021XCertificateSet certSet) {
            // If the cert set is totally empty, don't add it
            if (string.IsNullOrWhiteSpace(certSet.CaPathForClient) 
                && string.IsNullOrWhiteSpace(certSet.ClientCertSerialNum)
                && string.IsNullOrWhiteSpace(certSet.ClientCertThumbprint)
                && string.IsNullOrWhiteSpace(certSet.RootCertThumbprint)) {
                return;
            }

            CertificateSets.Add(JsonConvert.SerializeObject(certSet));
        }

        public List<Amt8021XCertificateSet> GetCertSets() {
            // Each call deserializes new objects, so editing the returned list or its items leaves
            // the stored sets unchanged.
            return CertificateSets.Select(JsonConvert.DeserializeObject<Amt8021XCertificateSet>).ToList();
        }
    }
}
