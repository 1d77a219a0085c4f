/*
 * Exposes the environment-detection and remote-access administration calls of one AmtSystem
 * through IWsManWrapperForCira. Nearly every method forwards straight to SecurityAdmin or
 * RemoteAccessAdmin and returns the AmtCallStatus unchanged, with out parameters filled by the
 * underlying call. CleanEnvironmentDetection alone combines a read and a write to clear the local
 * domain list.
 */
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using MeshServersCommon.Manageability.AMT.Profiles;

namespace MeshManageabilityServer.code.WsMan
{
	public class WsManWrapperForCira : IWsManWrapperForCira
	{
        private readonly AmtSystem _system;

        public WsManWrapperForCira(AmtSystem system)
		{
            _system = system;
        }
        public AmtCallStatus GetEnvironmentDetection(out EnvironmentDetectionType environmentDetection)
        {
            return _system.SecurityAdmin.GetEnvironmentDetection(out environmentDetection);
        }

        public AmtCallStatus SetEnvironmentDetection(EnvironmentDetectionType environmentDetection)
        {
            return _system.SecurityAdmin.SetEnvironmentDetection(environmentDetection);
        }

        /// <summary>
        /// Read-modify-write: a failed read is returned as is, and when the device reports no local
        /// domains (null or empty), nothing is written and SUCCESS is returned. Otherwise the
        /// circuit breaker policy is reset to 0 and marked unspecified, the domain list is emptied,
        /// and every other field read back is written unchanged.
        /// </summary>
        public AmtCallStatus CleanEnvironmentDetection()
        {
            var ecGet = GetEnvironmentDetection(out var environmentDetectionResult);
            if(ecGet != AmtCallStatus.SUCCESS)
            {
                return ecGet;
            }

            if (environmentDetectionResult.LocalDomains == null || environmentDetectionResult.LocalDomains.Length == 0)
            {
                return AmtCallStatus.SUCCESS;
            }
            environmentDetectionResult.ExternalCircuitBreakerPolicy = 0;
            environmentDetectionResult.ExternalCircuitBreakerPolicySpecified = false;
            environmentDetectionResult.LocalDomains = new string[] { };

            return SetEnvironmentDetection(environmentDetectionResult);
        }

        public AmtCallStatus GetRemoteAccessPolicies(out AmtRemoteAccessAdmin.AmtRemoteAccessPolicy[] amtRemoteAccessPolicies)
        {
            return _system.RemoteAccessAdmin.GetRemoteAccessPolicies(out amtRemoteAccessPolicies);
        }

        public AmtCallStatus RemoveRemoteAccessPolicy(AmtRemoteAccessAdmin.AmtRemoteAccessPolicy amtRemoteAccessPolicy)
        {
            return _system.RemoteAccessAdmin.RemoveRemoteAccessPolicy(amtRemoteAccessPolicy);
        }

        public AmtCallStatus GetRemoteAccessServers(out AmtRemoteAccessAdmin.AmtRemoteAccessServer[] amtRemoteAccessServers)
        {
            // The name says RemoteAccessServers, but the call goes to GetRemoteServers;
            // RemoveRemoteAccessServer likewise forwards to RemoveRemoteServer.
            return _system.RemoteAccessAdmin.GetRemoteServers(out amtRemoteAccessServers);
        }

        public AmtCallStatus RemoveRemoteAccessServer(AmtRemoteAccessAdmin.AmtRemoteAccessServer amtRemoteAccessServer)
        {
            return _system.RemoteAccessAdmin.RemoveRemoteServer(amtRemoteAccessServer);
        }

        public AmtCallStatus EnableUserInitiatedInterface(uint source, bool enabled)
        {
            return _system.RemoteAccessAdmin.EnableUserInitiatedInterface(source, enabled);
        }
    }
}
