/*
 * Lists the outcomes a user-consent (opt-in) operation can report. Success is declared first, so
 * it is the zero default. The other values cover failures in provisioning, routing, consent codes
 * and display setting.
 */
namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    public enum AmtOptInState
    {
        Success,
        InvalidState,
        NotFound,
        AmtNotSupported,
        BadProvisioningState,
        EndpointIdParameterInvalid,
        EndpointNotRoutable,
        UserConsentNotRequired,
        InvalidUserConsentCode,
        FwNotReady,
        UserConsentAlreadyStarted,
        UserConsentConflict,
        Blocked,
        UserWithoutAccess,
        ServiceNotAllowed,
        InternalServerError,
        CancelledByUser,
        SetDisplayFail
    }

}
