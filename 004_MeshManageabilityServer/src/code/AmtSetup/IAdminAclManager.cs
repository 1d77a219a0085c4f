/*
 * Admin account step. SetPasswordToEndpoint takes the AmtSystem by ref, so an implementation can
 * replace the caller's variable. CheckAdminAccount reports its outcome as an AmtSetupResult.
 */
using ManageabilityStack;
using MeshServersCommon.code.ServerSettings;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IAdminAclManager
    {
        void SetPasswordToEndpoint(MeshServersCommon.code.Manageability.AMT.Model.AmtSetupRecord amtSetupRecord, MiniMeshRouter router, ManageabilityServerSettings serverSettings, ref AmtSystem system, string adminUsername, string hostname, int port, int amtPort, int slot, bool tls);
        AmtSetupResult CheckAdminAccount();
    }
}
