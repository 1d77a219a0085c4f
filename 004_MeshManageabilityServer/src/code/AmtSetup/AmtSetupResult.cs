/*
 * Result codes for AMT setup steps, returned by the manager interfaces in this folder. Completed
 * is 0. The Cannot codes are grouped by range: 100 to 121 for accounts, ACLs, remote access, TLS
 * and CIRA, 200 for 802.1X and 300 for wireless.
 */
namespace MeshManageabilityServer.code.AmtSetup
{
    public enum AmtSetupResult
    {
        Completed = 0,
        PendingAgentPush = 1,
        ReRunInNonTls = 97,
        ReRunInTls = 98,
        /// <summary>
        /// Every value is explicit, so Connected keeps 96 even though it is listed after 98.
        /// </summary>
        Connected = 96,

        CannotChangeEndpointPassword = 100,
        CannotConnectToAmt = 101,
        NoAdminAccount = 102,

        CannotGetUserAclEntries = 103,
        CannotUpdateUserAclEntry = 104,
        CannotCreateUserAclEntry = 105,

        CannotRemoveRemoteAccessPolicies = 110,
        CannotRemoveRemoteAccessServers = 111,

        CannotUpdateAmtTlsStatus = 112,

        CannotCreateCiraRootCert = 114,
        CannotCreateCiraLeafCert = 115,
        CannotAddCiraLeafCertToAmt = 119,

        CannotEnableUserInitiatedInterfaceForBios = 120,
        CannotEnableUserInitiatedInterfaceForOs = 121,

        CannotConfigure8021x = 200,

        CannotApplyWirelessConfiguration = 300,

        CannotCleanupAmtOldConfiguration = 997,
        CannotGetCorrectEndpointGroup = 998,
        FailAfterMaxRetries = 999
    }
}
