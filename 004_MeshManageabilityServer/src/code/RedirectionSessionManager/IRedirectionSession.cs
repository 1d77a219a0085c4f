using ManageabilityStack.code.AmtRedirect;

namespace MeshManageabilityServer.code.RedirectionSessionManager
{
    /// <summary>
    /// Redirection Session Sdk interface
    /// </summary>
    public interface IRedirectionSession
    {
        /// <summary>
        /// initialize the SDK.
        /// </summary>
        /// <returns>That SDK status</returns>
        AmtImrSdkTypes.Status Initialize();

        /// <summary>
        /// close the SDK.
        /// </summary>
        /// <returns>That SDK status</returns>
        AmtImrSdkTypes.Status Close();

        /// <summary>
        /// Start IDE-R Session
        /// </summary>
        /// <param name="endpointId">Endpoint identifier</param>
        /// <param name="port">AMT port number</param>
        /// <param name="isCiraConnected">True if the endpoint is connected using CIRA</param>
        /// <param name="imgFile">IDE-R IMAGE file path</param>
        /// <param name="isoFile">IDE-R ISO file path</param>
        /// <param name="timingOption">Determines when to start the sessions</param>
        /// <returns>That SDK status</returns>
        AmtImrSdkTypes.Status StartSession(byte[] endpointId,
            uint port,
            bool isCiraConnected,
            string imgFile,
            string isoFile,
            AmtImrSdkTypes.SetOption timingOption);

        /// <summary>
        /// Stop IDE-R Session
        /// </summary>
        /// <param name="endpointId">Endpoint identifier</param>
        /// <returns>That SDK status</returns>
        AmtImrSdkTypes.Status StopSession(byte[] endpointId);

        /// <summary>
        /// Retrieves the IDE-R statistics on the IDE-R server.
        /// </summary>
        /// <param name="endpointId">Endpoint identifier</param>
        /// <param name="statistics">statistics of IDE-R server</param>
        /// <returns>That SDK status</returns>
        AmtImrSdkTypes.Status GetSessionStatistics(byte[] endpointId,
            out AmtImrSdkTypes.IderStatistics statistics);

        /// <summary>
        /// Gets clients from IMR SDK.
        /// </summary>
        /// <returns>Imr Sdk status</returns>
        AmtImrSdkTypes.Status GetAllClientsFromImrsdk(out System.Collections.Generic.List<uint> client);

        /// <summary>
        /// Gets all the clients from SDK's client table.
        /// </summary>
        /// <returns>A dictionary containing client in the client table.</returns>
        System.Collections.Generic.Dictionary<string, ClientInformation> GetAllClientsFromClientTable();

        /// <summary>
        /// Gets all the sockets from SDK's socket table.
        /// </summary>
        /// <returns>A dictionary containing sockets in the socket table.</returns>
        System.Collections.Generic.Dictionary<uint, SocketInformation> GetAllSocketsFromSocketTable();
    }
}
