/*
 * Holds one 802.1X certificate set as four strings: the CA path for the client, the client
 * certificate serial number and thumbprint, and the root certificate thumbprint.
 */
namespace MeshServersCommon.code.Manageability.AMT.Model {
    public class Amt8021XCertificateSet {
        public string CaPathForClient { get; set; }
        public string ClientCertSerialNum { get; set; }
        public string ClientCertThumbprint { get; set; }
        public string RootCertThumbprint { get; set; }

        /// <summary>
        /// Every field starts as an empty string, so a default instance holds no nulls and counts
        /// as empty in Amt8021XSetup.AddUniqueCertSet.
        /// </summary>
        public Amt8021XCertificateSet() {
            CaPathForClient = string.Empty;
            ClientCertSerialNum = string.Empty;
            ClientCertThumbprint = string.Empty;
            RootCertThumbprint = string.Empty;
        }

        public Amt8021XCertificateSet(string caPath, string clientCertSerial, string clientCertThumbprint, string rootCertThumbprint) {
            CaPathForClient = caPath;
            ClientCertSerialNum = clientCertSerial;
            ClientCertThumbprint = clientCertThumbprint;
            RootCertThumbprint = rootCertThumbprint;
        }
    }
}
