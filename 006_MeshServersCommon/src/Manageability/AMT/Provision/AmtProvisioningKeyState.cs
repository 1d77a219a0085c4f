/*
 * States of a provisioning record, using explicit, gapped numbers: 0–3 for creation and pending
 * steps, 9 for invalid, 10 for completed, 11–14 for deactivation, and 15–19 for retry-on-connect
 * variants. Values 4–8 are unused, and MeshPolicy stands apart at 1000.
 */
namespace MeshServersCommon.Manageability.AMT.Provision
{
    public enum AmtProvisioningKeyState
    {
        Creation = 0,
        PendingPhase1 = 1,
        PendingPhase2 = 2,
        PendingAgentPush = 3,
        Invalid = 9,
        Completed = 10,
        PendingDeactivate = 11,
        PendingDeactivateAgentPush = 12,
        DeactivateCompleted = 13,
        DeactivateError = 14,
        RetryPhase1OnConnect = 15,
        RetryPhase2OnConnect = 16,
        RetryAgentPushOnConnect = 17,
        RetryDeactivateOnConnect = 18,
        RetryDeactivateAgentPushOnConnect = 19,
        MeshPolicy = 1000
    }
}
