/*
 * Groups a wireless 802.1X settings object with firmware references to its root and client
 * certificates.
 */
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public class Wireless8021XProfile
    {
        public CimReference RootCertCimRef { get; set; }
        public CimReference ClientCertCimRef { get; set; }
        public CIM_IEEE8021xSettings Settings { get; set; }
    }
}
