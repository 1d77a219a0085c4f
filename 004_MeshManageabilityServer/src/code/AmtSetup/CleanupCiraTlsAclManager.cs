/*
 * Removes CIRA, user ACL and TLS settings from a device in a fixed order: environment detection,
 * remote access policies, remote access servers, user ACL entries, then all certificates and keys.
 * CleanupAmtConfigurations stops at the first failing step and reports every failure as
 * CannotCleanupAmtOldConfiguration, so only the log shows which step failed.
 */
using ManageabilityStack;
using MeshServersCommon;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.SoftwareManager;
using System;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class CleanupCiraTlsAclManager : ICleanupCiraTlsAclManager
    {
        private readonly ICentralManageabilityServer __centralManageabilityServer;
        private readonly ICiraManager __ciraManager;
        private readonly IUserAclManager __userAclManager;
        private readonly ITlsManager __tlsManager;
        private readonly int __slot;
        private readonly string __endpointString;

        /// <summary>
        /// Unlike the CIRA and ACL managers, tlsManager gets no default and must be non-null, or
        /// the last cleanup step throws NullReferenceException. Null commonData throws
        /// ArgumentNullException.
        /// </summary>
        public CleanupCiraTlsAclManager(AmtSetupCommonData commonData, ITlsManager tlsManager, ICiraManager ciraManager = null, IUserAclManager userAclManager = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            __ciraManager = ciraManager ?? new CiraManager(commonData);
            __userAclManager = userAclManager ?? new UserAclManager(commonData);
            __tlsManager = tlsManager;
            __centralManageabilityServer = commonData.CentralManageabilityServer;
            __slot = commonData.Slot;
            __endpointString = commonData.EndpointString;
        }

        /// <summary>
        /// A failing step leaves all later steps undone. Environment detection and ACL failures are
        /// logged here, while the CIRA removals log inside CiraManager. A TLS failure is returned
        /// without a log entry from this class.
        /// </summary>
        public AmtSetupResult CleanupAmtConfigurations()
        {
            // Environment detection
            var callStatus = __ciraManager.CleanEnvironmentDetection();
            if (callStatus != AmtCallStatus.SUCCESS)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    $"Failed to remove environmental detection. Status = {callStatus} : {__endpointString}.");
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            // Remote access policies
            var result = __ciraManager.RemoveRemoteAccessPolicies();
            if (result != AmtSetupResult.Completed)
            {
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            // Remote access servers
            result = __ciraManager.RemoveRemoteAccessServers();
            if (result != AmtSetupResult.Completed)
            {
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            // User ACL
            callStatus = __userAclManager.RemoveAllUserAclEntries();
            if (callStatus != AmtCallStatus.SUCCESS)
            {
                __centralManageabilityServer.State(EventSeverity.Error, __slot,
                    $"Failed to remove user ACL entries. Status = {callStatus} : {__endpointString}.");
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            // Certificates and TLS
            callStatus = __tlsManager.RemoveAllCertificatesAndKeys();
            if (callStatus != AmtCallStatus.SUCCESS)
            {
                return AmtSetupResult.CannotCleanupAmtOldConfiguration;
            }

            return AmtSetupResult.Completed;
        }
    }
}
