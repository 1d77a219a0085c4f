/*
 * Undoes an endpoint's earlier AMT setup so it can be adopted again. CleanupAmtConfigurations acts
 * only when the endpoint's setup record is in the CleanupNeeded adoption state. It then clears
 * 802.1X and directory entries, clears CIRA, TLS and ACL settings, records the device's current
 * digest realm, and finally moves the record to TlsSetupNeeded. The realm manager, setup
 * repository and network cleanup manager get defaults, while the CIRA/TLS/ACL cleanup manager must
 * be supplied.
 */
using MeshServersCommon;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.SoftwareManager;
using System;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class CleanupManager : ICleanupManager
    {
        private readonly ICentralManageabilityServer __centralManageabilityServer;
        private readonly IRealmManager __realmManager;
        private readonly IEndpointAmtSetupRepository __endpointAmtSetupRepository;
        private readonly ICleanupNetworkConfigManager __cleanupNetworkConfigManager;
        private readonly ICleanupCiraTlsAclManager __cleanupCiraTlsAclManager;
        private readonly int __slot;
        private readonly byte[] __endpointId;
        private readonly string __endpointString;

        /// <summary>
        /// cleanupCiraTlsAclManager has no default and is used without a null check. Null
        /// commonData throws ArgumentNullException.
        /// </summary>
        public CleanupManager(AmtSetupCommonData commonData, ICleanupCiraTlsAclManager cleanupCiraTlsAclManager, ICleanupNetworkConfigManager cleanupNetworkConfigManager = null, IRealmManager realmManager = null, IEndpointAmtSetupRepository endpointAmtSetupRepository = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            __cleanupNetworkConfigManager = cleanupNetworkConfigManager ?? new CleanupNetworkConfigManager(commonData);
            __realmManager = realmManager ?? new RealmManager(commonData);
            __endpointAmtSetupRepository = endpointAmtSetupRepository ?? new EndpointAmtSetupRepository();
            __cleanupCiraTlsAclManager = cleanupCiraTlsAclManager;
            __centralManageabilityServer = commonData.CentralManageabilityServer;
            __slot = commonData.Slot;
            __endpointId = commonData.EndpointId;
            __endpointString = commonData.EndpointString;
        }

        /// <summary>
        /// The adoption state changes only after every step has succeeded, so a failed run leaves
        /// CleanupNeeded in place and the next call repeats the whole cleanup. Network cleanup
        /// returns nothing and cannot stop the run; the other two steps can.
        /// </summary>
        public AmtSetupResult CleanupAmtConfigurations(AMTProfile amtProfile, int ldapPort)
        {
            // This is done to avoid overhead of removing AMT configurations for devices that have not been adopted
            if (__endpointAmtSetupRepository.GetAmtSetupRecord(__endpointId, null).AdoptionState !=
                AmtSetupRecord.EndpointAdoptionState.CleanupNeeded)
            {
                return AmtSetupResult.Completed;
            }

            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Start cleaning up AMT configurations : " + __endpointString + ".");

            // IEEE802X and AD
            __cleanupNetworkConfigManager.CleanupAmtConfigurations(amtProfile, ldapPort);

            // CIRA, TLS and ACL
            var result = __cleanupCiraTlsAclManager.CleanupAmtConfigurations();
            // The CIRA/TLS/ACL result code is returned unchanged rather than mapped.
            if (result != AmtSetupResult.Completed)
            {
                return result;
            }

            // Realm
            if (!SetDigestRealmForAdoption())
            {
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            try
            {
                __centralManageabilityServer.State(EventSeverity.Information, __slot,
                    "Update AdoptionState flag in setup record to TlsSetupNeeded: " + __endpointString + ".");

                // This write is the last step. If it throws, the device is already cleaned but the
                // record still says CleanupNeeded.
                __endpointAmtSetupRepository.UpdateAmtSetupRecordAdoptionState(__endpointId, AmtSetupRecord.EndpointAdoptionState.TlsSetupNeeded);
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Failed to update AdoptionState : " + __endpointString + ".", ex);
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            __centralManageabilityServer.State(EventSeverity.Information, __slot,
                "Finish cleaning up AMT configurations : " + __endpointString + ".");
            return AmtSetupResult.Completed;
        }

        /// <summary>
        /// Returns false on an empty realm or on any exception, which the caller maps to
        /// CannotCleanupAmtOldConfiguration. In both accepted branches the endpoint's stored
        /// connect info is removed before the realm is stored for it.
        /// </summary>
        private bool SetDigestRealmForAdoption()
        {
            try
            {
                __centralManageabilityServer.State(EventSeverity.Information, __slot, "Set current digest realm : " + __endpointString + ".");
                var realm = __realmManager.GetDigestRealm();
                if (string.IsNullOrEmpty(realm))
                {
                    __centralManageabilityServer.State(EventSeverity.Error, __slot,
                        "Failed to get current digest realm : " + __endpointString + ".");
                    return false;
                }

                // A short realm skips the WasRealmUsed check and StoreRealm; only the endpoint's
                // connect realm is rewritten.
                if (__realmManager.IsShortRealm(realm))
                {
                    // When the realm is a short one, it is an AMT that has been configured in small networks before 1.7.
                    // So we do not need to keep such realm because iMS currently does not work in this environment.
                    __realmManager.RemoveEndpointConnectInfo(__endpointId);
                    __realmManager.StoreEndpointConnectRealm(__endpointId, realm);
                    return true;
                }

                if (!__realmManager.WasRealmUsed(realm))
                {
                    // When the realm was never used, we need to store it for the later check.
                    __realmManager.StoreRealm(realm);
                }

                __realmManager.RemoveEndpointConnectInfo(__endpointId);
                __realmManager.StoreEndpointConnectRealm(__endpointId, realm);
                return true;
            }
            catch (Exception ex)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    "Failed to set the realm : " + __endpointString + ".", ex);
                return false;
            }
        }
    }
}
