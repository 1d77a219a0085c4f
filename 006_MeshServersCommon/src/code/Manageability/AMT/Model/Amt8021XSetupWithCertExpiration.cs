/*
 * Pairs an Amt8021XSetup with the earliest certificate expiration seen so far. Updates convert
 * each input to UTC and keep the minimum, starting from DateTime.MaxValue so that the first update
 * always replaces it.
 */
using System;

namespace MeshServersCommon.code.Manageability.AMT.Model {
    public class Amt8021XSetupWithCertExpiration {
        public Amt8021XSetup SetupDataInProfiles { get; }
        public DateTime EarliestCertificateExpiration { get; private set; }

        public Amt8021XSetupWithCertExpiration() {
            SetupDataInProfiles = new Amt8021XSetup();
            EarliestCertificateExpiration = DateTime.MaxValue;
        }

        /// <summary>
        /// The expiration is stored exactly as given, without conversion to UTC, unlike the values
        /// that UpdateEarliestCertificateExpiration stores.
        /// </summary>
        public Amt8021XSetupWithCertExpiration(Amt8021XSetup data, DateTime expiration) {
            SetupDataInProfiles = data;
            EarliestCertificateExpiration = expiration;
        }

        public void UpdateEarliestCertificateExpiration(DateTime expDateTime) {
            DateTime utcExp = expDateTime.ToUniversalTime();
            // A later date never replaces an earlier one; for example, updates with 5 May and then
            // 1 May leave 1 May.
            if (utcExp < EarliestCertificateExpiration) {
                EarliestCertificateExpiration = utcExp;
            }
        }
    }
}
