namespace MeshManageabilityServer.code.RedirectionSessionManager
{
    using System.Threading.Tasks;
    using ManageabilityStack.code.AmtRedirect;

    /// <summary>
    /// Redirection session response
    /// </summary>
    public enum RedirSessionStatus
    {
        /// <summary>
        /// Success operation
        /// </summary>
        Ok,

        /// <summary>
        /// SDK general error
        /// </summary>
        ImrSdkError,

        /// <summary>
        /// Database error occurred.
        /// </summary>
        DbError,

        /// <summary>
        /// Could not find available session id
        /// </summary>
        AllSessionsTaken,

        /// <summary>
        /// Session is already taken
        /// </summary>
        DuplicatedSessionId,

        /// <summary>
        /// Invalid session id
        /// </summary>
        InvalidSessionId,

        /// <summary>
        /// Invalid endpoint id
        /// </summary>
        InvalidEndpointId,

        /// <summary>
        /// Invalid user id
        /// </summary>
        InvalidUserId,

        /// <summary>
        /// Invalid image/iso id
        /// </summary>
        InvalidImageId,

        /// <summary>
        /// Internal general error
        /// </summary>
        InternalError,

        /// <summary>
        /// If we failed to find the empty iso.
        /// </summary>
        EmptyIsoNotFound,
    }

    /// <summary>
    /// Redirection Session Manager
    /// </summary>
    public interface IRedirectionSessionManager
    {
        /// <summary>
        /// Init the IDER manager.
        /// </summary>
        /// <returns>Operation status</returns>
        Task<RedirSessionStatus> Init();

        /// <summary>
        /// Start USBR session.
        /// </summary>
        /// <param name="usbrSessionId">session id</param>
        /// <param name="endpointId">endpoint to connect</param>
        /// <param name="userId">User id</param>
        /// <param name="startMode">start redirection mode</param>
        /// <param name="usbrImageIsoId">iso image id</param>
        /// <param name="usbrImageImgId">image image id</param>
        /// <returns>Operation status</returns>
        Task<RedirSessionStatus> StartSession(System.Guid usbrSessionId, byte[] endpointId, System.Guid userId, AmtImrSdkTypes.SetOption startMode, int usbrImageIsoId, int usbrImageImgId);

        /// <summary>
        /// Stop a redirection session
        /// </summary>
        /// <param name="usbrSessionId">session id</param>
        /// <param name="userId">User id</param>
        /// <returns>Operation status</returns>
        Task<RedirSessionStatus> StopSession(System.Guid usbrSessionId, System.Guid userId);

        /// <summary>
        /// Closes all the active sessions (shutdown).
        /// </summary>
        void StopAllSessions();

        /// <summary>
        /// Close the IDER manager
        /// </summary>
        /// <param name="isDbOpSkipped">True if database operations should be skipped.</param>
        /// <returns>Operation status</returns>
        RedirSessionStatus Close(bool isDbOpSkipped);
    }
}
