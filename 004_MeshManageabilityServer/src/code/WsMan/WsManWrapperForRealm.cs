/*
 * Returns the digest authentication realm reported by the security administration interface of one
 * AMT system, with no caching or null check.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using ManageabilityStack;
namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForRealm : IWsManWrapperForRealm
    {
        private readonly AmtSystem _system;

        public WsManWrapperForRealm(AmtSystem system)
        {
            _system = system;
        }

        public string GetDigestRealm()
        {
            return _system.SecurityAdmin.GetDigestRealm();
        }
    }
}
