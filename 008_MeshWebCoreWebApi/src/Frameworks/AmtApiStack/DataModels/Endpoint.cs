namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    public class Endpoint
    {
        /// <summary>
        /// Members take implicit values from 0, so Accessible is 0 and is also the value of an
        /// unset field, while DuplicateAlarmClockName is 16. Success is 11 and is distinct from
        /// Accessible. Inserting a member in the middle renumbers every later one. New members go
        /// at the end wherever these numbers are stored or sent.
        /// </summary>
        public enum EndpointOpStatus
        {
            /// <summary>
            /// Indicates that the EMA request was handled successfully.
            /// </summary>
            Accessible,

            /// <summary>
            /// Indicates that the EMA user account isn't authorized to access the target AMT client.
            /// </summary>
            UserWithoutAccess,

            /// <summary>
            /// Indicates that the EMA service type isn't authorized to conduct this EMA management operation.
            /// </summary>
            ServiceNotAllowed,

            /// <summary>
            /// Indicates that the AMT client with the specified endpoint ID doesn't exist in EMA.
            /// </summary>
            NotFound,

            /// <summary>
            /// Indicates that the specified endpoint ID is invalid.
            /// </summary>
            InvalidEndpointId,

            /// <summary>
            /// Indicates that EMA failed to match the endpoint to a known AMT client.
            /// </summary>
            AmtNotPresent,

            /// <summary>
            /// Indicates that the target AMT client doesn't support the requested EMA operation.
            /// </summary>
            OpNotSupported,

            /// <summary>
            /// Indicates that the target HECI interface couldn't be acquired.
            /// </summary>
            FwNotReady,

            /// <summary>
            /// Indicates that the activation realm (DNS host name) doesn't match the client-specified realm. EMA will attempt unprovisioning attempts to handle adminstrative network changes.
            /// </summary>
            RealmConflict,

            /// <summary>
            /// Indicates that the target AMT client is in an unexpected provisioning state.
            /// </summary>
            BadProvisioningState,

            /// <summary>
            /// Indicates that the target AMT client is not routable.
            /// </summary>
            NotRoutable,

            /// <summary>
            /// Indicates that EMA service account successfully accessed the AMT client.
            /// </summary>
            Success,

            /// <summary>
            /// Indicates that the operation request is invalid.
            /// </summary>
            InvalidOpRequest,

            /// <summary>
            /// Indicates that an internal server error has occurred.
            /// </summary>
            InternalServerError,

            /// <summary>
            /// Indicates that the user consent is required.
            /// </summary>
            UserConsentRequired,

            /// <summary>
            /// Indicates that the alarm clock number limit is reached.
            /// </summary>
            AlarmClockNumberLimitReached,
            
            /// <summary>
            /// Indicates that the alarm clock name is a duplicate of existing clocks.
            /// </summary>
            DuplicateAlarmClockName,

            // Other names of the statuses above, as the repositories and the database report them.
            EndpointNotFoundError = NotFound,
            UserNotAssociatedToEndpointError = UserWithoutAccess,
            DatabaseException = InternalServerError,
            SetAlarmClockFailed = InternalServerError,
            DeleteAlarmClockFailed = InternalServerError
        }
    }
}
