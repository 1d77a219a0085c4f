namespace MeshManageabilityServer.code.RedirectionSessionManager
{
    using ManageabilityStack.code.AmtRedirect;
    using MeshServersCommon;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB;
    using MeshServersCommon.code.DB.Repositories;
    using MeshServersCommon.code.FileManagement;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// This class is used to implement the Redirection Session. 
    /// It serves as an intermediary layer between Server operations and ImrSDK calls.
    /// In IDER + Serial over LAN feature, as a Redirection Controller, the Manageability Server initiate and close 
    /// the Redirection Session as wells as transport the Redirection packets, using ImrsdkWrapper. After the 
    /// Redirection Session has been established, the Server forwards the user input into the Redirection Session, for 
    /// output to the target device; and transmits any data received through the Redirection to the end user, for
    /// subsequent console output.
    /// </summary>
    public class RedirectionSession : IRedirectionSession
    {
        /// <summary>
        /// Values are ordered so that StopSessionBasedOnStage can compare them with "&lt;=". An
        /// earlier stage also runs every later cleanup step, so keep this order if a stage is
        /// added.
        /// </summary>
        private enum ErrorHandlingStageForStartSession
        {
            StartFromDisable,
            StartFromCloseSession,
            StartFromRemoveClient
        }

        private const string LocalLoopbackAddress = "127.0.0.1";

        // ImrSdk setting
        private const string ImrInitFileName = "imrsdk.ini";
        private const string AmtAdminAccountName = "admin";
        private const ushort SocketReadBufferSize = 4096;
        /// <summary>
        /// Units follow the SDK's timeout fields. Both Rx and Hb must stay at or above their
        /// minimums and never be 0.
        /// </summary>
        private const ushort ImrSdkRxTimeout = 30000;       // minimum value = 30000, a value of 0 will disconnect the session
        private const ushort ImrSdkHbInterval = 10000;      // minimum value = 10000, a value of 0 will disconnect the session
        private const ushort ImrSdkTxTimeout = 0;           // value of 0 will not cause any timeout issue

        private readonly IEmaUtils _emaUtils;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IAmtDataRepository _amtDataRepo;
        private readonly IAmtImrSdk _amtImrSdkWrapper;
        private readonly X509Certificate2 _emaClientTlsRootCert;
        private readonly X509Certificate2 _emaClientTlsCert;
        private readonly byte[] _crl;
        private readonly int _sendDelayInMilliSecond;
        private readonly Dictionary<string, ClientInformation> _clientTable;
        private readonly Dictionary<uint, SocketInformation> _socketTransportTable;
        private readonly object _clientManagementLock;
        private readonly object _socketManagementLock;
        private readonly string _imrInitFilePath;
        private uint _dummyClientIp;

        private readonly AmtImrSdkTypes.OpenHandler _openHandler;
        private readonly AmtImrSdkTypes.CloseHandler _closeHandler;
        private readonly AmtImrSdkTypes.ReceiveHandler _receiveHandler;
        private readonly AmtImrSdkTypes.SendHandler _sendHandler;

        /// <summary>
        /// Construct a RedirectionSession instance 
        /// </summary>
        /// <param name="emaUtils">Instance of IEmaUtils</param>
        /// <param name="fileSystemUtils">Instance of IFileSystemUtils</param>
        /// <param name="amtDataRepo">Instance of IAmtDataRepository</param>
        /// <param name="amtImrSdkWrapper">Instance of IAmtImrSdk</param>
        /// <param name="emaClientTlsRootCert">X509Certificate2 that stores Ema ClientTls RooT certificate</param>
        /// <param name="emaClientTlsCert">X509Certificate2 that stores Ema ClientTls certificate</param>
        /// <param name="crl">CRL in byte arry</param>
        /// <param name="sendDelayInMilliSecond">Delay in milliseconds before data is sent to the device</param>
        public RedirectionSession(
            IEmaUtils emaUtils,
            IFileSystemUtils fileSystemUtils,
            IAmtDataRepository amtDataRepo,
            IAmtImrSdk amtImrSdkWrapper,
            X509Certificate2 emaClientTlsRootCert,
            X509Certificate2 emaClientTlsCert,
            byte[] crl,
            int sendDelayInMilliSecond)
        {
            this._emaUtils = emaUtils;
            this._fileSystemUtils = fileSystemUtils;
            this._amtDataRepo = amtDataRepo;
            this._amtImrSdkWrapper = amtImrSdkWrapper;
            this._emaClientTlsRootCert = emaClientTlsRootCert;
            this._emaClientTlsCert = emaClientTlsCert;
            this._crl = crl;
            this._sendDelayInMilliSecond = sendDelayInMilliSecond;
            this._clientTable = new Dictionary<string, ClientInformation>();
            this._socketTransportTable = new Dictionary<uint, SocketInformation>();
            this._clientManagementLock = new object();
            this._socketManagementLock = new object();
            // The dummy IP counter starts at 1, so the first fake client address passed to
            // ImrAddClient is "1".
            this._dummyClientIp = 1;
            this._imrInitFilePath = Path.Combine(Application.StartupPath, ImrInitFileName);

            // The delegates are stored in fields so they stay reachable for as long as native
            // ImrSdk holds the callbacks. A temporary delegate could be garbage collected while
            // the SDK still calls it.
            this._openHandler = this.OpenSink;
            this._closeHandler = this.CloseSink;
            this._receiveHandler = this.ReceiveSink;
            this._sendHandler = this.SendSink;
        }

        /// <summary>
        /// Initialize the Redirection Session. When the Manageability server service is started, this function will
        /// be invoked to initialize ImrSDK firstly then relevant data structures maintain the Redirection sessions.
        /// </summary>
        /// <returns>a Status object that indicating the result of this function call.</returns>
        public AmtImrSdkTypes.Status Initialize()
        {
            // Note: Since the Redirection Controller is on the AMT host, here we cannot retrieve resources from 
            // AMT (e.g. certificates) directly, but we can only get the resources we need through the Provisioning 
            // side. Therefore, we need to obtain all resources we need and store them in our database in advance, 
            // as if they are stored inside of AMT.
            return _amtImrSdkWrapper.ImrInitEx(_imrInitFilePath, _openHandler, _closeHandler, _receiveHandler, _sendHandler, out _);
        }

        /// <summary>
        /// Close the Redirection Session. When the Manageability server service is stopped, this function will
        /// be invoked to reset all data structures maintaining the Redirection sessions and close ImrSDK finally.
        /// </summary>
        /// <returns>a Status object that indicating the result of this function call.</returns>
        public AmtImrSdkTypes.Status Close()
        {
            lock (this._clientManagementLock)
            {
                // The SDK clients are removed under the client lock, so no StartSession can add a
                // client between the removal and the table clear.
                _amtImrSdkWrapper.ImrRemoveAllClients();
                _clientTable.Clear();
            }

            lock (_socketManagementLock)
            {
                _socketTransportTable.Clear();
            }

            // ImrClose runs last, after both tables are emptied, so no handler finds a stale entry
            // while the SDK is shutting down.
            return _amtImrSdkWrapper.ImrClose();
        }

        /// <summary>
        /// Start IDER + SoL session. This function will call ImrSDK APIs in the order: 
        /// ImrAddClient, ImrIderOpenTcpSessionEx, and ImrIderSetDevice State.
        /// </summary>
        /// <param name="endpointId">target endpoint id</param>
        /// <param name="port">CIRA port or "Device IP"</param>
        /// <param name="isCiraConnected">Client type, True for CIRA client and False for WIRED client.</param>
        /// <param name="imgFile">in IDER phase, RFB will use this image file in the data redirection protocol</param>
        /// <param name="isoFile">in IDER phase, RFB will use this iso file in the data redirection protocol</param>
        /// <param name="timingOption">to configure device via the likes of setting/resetting UEFI BIOS boot option</param>
        /// <returns>a Status object that indicating the result of this function call.</returns>
        public AmtImrSdkTypes.Status StartSession(
            byte[] endpointId,
            uint port,
            bool isCiraConnected,
            string imgFile,
            string isoFile,
            AmtImrSdkTypes.SetOption timingOption)
        {
            AmtImrSdkTypes.Status res = CheckFileAccess(imgFile, isoFile);
            if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                return res;
            }

            string endpointIdStr = _emaUtils.ByteArrayToHex(endpointId);
            string amtPassword = _amtDataRepo.GetAmtAdminCredential(endpointId);
            if (string.IsNullOrEmpty(amtPassword))
            {
                res.Result = AmtImrSdkTypes.ImrResult.ImrResError;
                res.ResultString = "Cannot get AMT credential for endpoint " + endpointIdStr + ".";
                return res;
            }

            string amtTlsServerCertHash = _amtDataRepo.GetAmtTlsServerCertificateHash(endpointId);

            // Add client into clientTable for tracking purpose; and also store port, isCiraConnected flags into the record.
            // The port, isCiraConnected will be used by SocketOpenSink.
            //  
            // Note: ImrAddClient API cannot identify the target client in ImrSDK by itself, so we need to mimic
            // MEI UI tool behavior, which means we only support configuring ONE ip address per node in EMA.
            // Hence, the dummy ip here is used to guarantee that every time invoking the ImrAddClient API,
            // ImrSDK gets a unqiue IP from that node and no conflict issue. By this way, ImrAddClient will return
            // a unqiue clientId for this endpoint. Such clientId will reused in following APIs call to identify the 
            // target node.
            ClientInformation clientInformation;
            // The client is registered before the TCP session opens, because the SDK calls
            // OpenSink during ImrIderOpenTcpSessionEx and OpenSink looks up Port there.
            res = AddNewClientIntoTracking(endpointIdStr, port, isCiraConnected, amtTlsServerCertHash, out clientInformation);
            if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                return res;
            }

            AmtImrSdkTypes.TcpSessionParams sessionParameter = new AmtImrSdkTypes.TcpSessionParams
            {
                UserName = AmtAdminAccountName,
                Password = amtPassword
            };

            AmtImrSdkTypes.IderTimeOut timeout = new AmtImrSdkTypes.IderTimeOut
            {
                Rx = ImrSdkRxTimeout,
                Tx = ImrSdkTxTimeout,
                Hb = ImrSdkHbInterval,
            };

            res = _amtImrSdkWrapper.ImrIderOpenTcpSessionEx(
                clientInformation.ImrSdkClientId,
                sessionParameter,
                (AmtImrSdkTypes.SocksProxy)null,
                timeout,
                imgFile,
                isoFile);
            if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                // The session never opened, so only the client is removed. The entry is also
                // dropped from _clientTable.
                StopSessionBasedOnStage(
                    clientInformation.ImrSdkClientId,
                    endpointIdStr,
                    ErrorHandlingStageForStartSession.StartFromRemoveClient);
                return res;
            }

            AmtImrSdkTypes.IderDeviceCmd deviceCMD = new AmtImrSdkTypes.IderDeviceCmd
            {
                PrimaryDevOperation = AmtImrSdkTypes.SetOperation.IderEnable,
                PrimaryDevOperationTiming = timingOption,
                SecondaryDevOperation = AmtImrSdkTypes.SetOperation.IderNop,
                SecondaryDevOperationTiming = AmtImrSdkTypes.SetOption.IderSetImmediately,
            };

            res = _amtImrSdkWrapper.ImrIderSetDeviceState(
                clientInformation.ImrSdkClientId,
                deviceCMD,
                out AmtImrSdkTypes.IderDeviceResult _);
            if (res.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                return res;
            }

            // If the attempt with the primary device operation fails, a message is shown to indicate the error 
            // and no operation will be performed on the secondary device operation (in this case SOL is not enabled). 
            StopSessionBasedOnStage(
                clientInformation.ImrSdkClientId,
                endpointIdStr,
                ErrorHandlingStageForStartSession.StartFromCloseSession);
            return res;
        }

        /// <summary>
        /// Stop the IDER + SoL session. once this action complete, the system stop the data transfer between MPS and 
        /// Managed Endpoints. 
        /// This function will call ImrSDK APIs in the order: ImrIderSetDeviceState(disable), ImrIderCloseSession and 
        /// ImrRemoveClient.
        /// </summary>
        /// <param name="endpointId">target endpoint id</param>
        /// <returns>a Status object that indicating the result of this function call.</returns>
        public AmtImrSdkTypes.Status StopSession(byte[] endpointId)
        {
            string endpointIdStr = _emaUtils.ByteArrayToHex(endpointId);

            lock (_clientManagementLock)
            {
                if (_clientTable.TryGetValue(endpointIdStr, out ClientInformation clientInformation))
                {
                    // This runs inside _clientManagementLock. StopSessionBasedOnStage takes the
                    // same lock again, which works because Monitor locks are reentrant.
                    return StopSessionBasedOnStage(
                        clientInformation.ImrSdkClientId,
                        endpointIdStr,
                        ErrorHandlingStageForStartSession.StartFromDisable);
                }

                return new AmtImrSdkTypes.Status
                {
                    Result = AmtImrSdkTypes.ImrResult.ImrResError,
                    ResultString = "USBR session does not exist for endpoint " + endpointIdStr + "."
                };
            }
        }

        /// <summary>
        /// Get statistics about the IDER + SoL session.
        /// This function will call ImrSDK APIs in the order: ImrIderGetSessionStatistics
        /// </summary>
        /// <param name="endpointId">target endpoint id</param>
        /// <param name="statistics">return current statistics information if this function call is successful</param>
        /// <returns>a Status object that indicating the result of this function call.</returns>
        public AmtImrSdkTypes.Status GetSessionStatistics(
            byte[] endpointId , out AmtImrSdkTypes.IderStatistics statistics )
        {
            string endpointIdStr = this._emaUtils.ByteArrayToHex(endpointId);

            lock (this._clientManagementLock)
            {
                if (this._clientTable.TryGetValue(endpointIdStr, out var clientInformation))
                {
                    return _amtImrSdkWrapper.ImrIderGetSessionStatistics(
                        clientInformation.ImrSdkClientId, out statistics);
                }

                statistics = default(AmtImrSdkTypes.IderStatistics);
                return new AmtImrSdkTypes.Status
                {
                    Result = AmtImrSdkTypes.ImrResult.ImrResError,
                    ResultString = "USBR session does not exist for endpoint " + endpointIdStr + "."
                };
            }
        }

        /// <summary>
        ///  Get list of clients that currently added to ImrSdk.
        /// </summary>
        /// <returns>List of clients.</returns>
        public AmtImrSdkTypes.Status GetAllClientsFromImrsdk(out List<uint> client)
        {
            lock (_clientManagementLock)
            {
                return _amtImrSdkWrapper.ImrGetAllClients(out client);
            }
        }

        /// <summary>
        /// Get list of clinets that currently in Mesh Management Server's client table.
        /// </summary>
        /// <returns>List of clients.</returns>
        public Dictionary<string, ClientInformation> GetAllClientsFromClientTable()
        {
            lock (_clientManagementLock)
            {
                // This returns the live dictionary, not a copy. The lock covers only handing out
                // the reference, so callers read it without synchronisation.
                return _clientTable;
            }
        }

        /// <summary>
        /// Get  list of clinets that currently in Mesh Management Server's socket info table.
        /// </summary>
        /// <returns>List of sockets.</returns>
        public Dictionary<uint, SocketInformation> GetAllSocketsFromSocketTable()
        {
            lock (_socketManagementLock)
            {
                // This returns the live dictionary, not a copy. The lock does not protect the
                // caller's reads.
                return _socketTransportTable;
            }
        }

        /// <summary>
        /// Get ClientInfo structure of a client from Mesh Manageability Services stored client table.
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public ClientInformation GetClientInfoFromTableByClientId(uint clientId)
        {
            lock (_clientManagementLock)
            {
                var clients = from s in _clientTable
                              where s.Value.ImrSdkClientId == clientId
                              select s;

                // If no entry matches, the default KeyValuePair yields a ClientInformation with
                // all fields zero or null, not null. Callers must check Port.
                return clients.FirstOrDefault().Value;
            }
        }

        /// <summary>
        /// This function will be invoked when user starts IDER + SoL.
        /// </summary>
        /// <param name="clientId">client id for this endpoint</param>
        /// <param name="connectionId">connection id that associated with this redirection</param>
        /// <returns>0: Success, 1: Unspecified failure</returns>
        private int OpenSink(uint clientId, uint connectionId)
        {
            SocketInformation socketInformation = new SocketInformation
            {
                ImrSdkClientId = clientId,
                ReadBuffers = new ArrayList(),
                Buffer = new byte[SocketReadBufferSize],
                EmaClientTlsRootCert = _emaClientTlsRootCert,
                EmaClientTlsCert = _emaClientTlsCert,
                Crl = _crl
            };

            try
            {
                ClientInformation clientInformation = GetClientInfoFromTableByClientId(clientId);

                // A client id that is not tracked makes FirstOrDefault return a default
                // ClientInformation, whose Port is 0. Port 0 therefore also means "no such
                // client".
                if (clientInformation.Port == 0)
                {
                    MeshLogger.Log(
                        MeshLogger.Message.Exception,
                        $"RedirectionSession.OpenSink fails. Cannot get the target client {clientId} in tracking table.");
                    return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
                }

                socketInformation.IsCiraConnected = clientInformation.IsCiraConnected;
                socketInformation.AmtTlsServerCertHash = clientInformation.AmtTlsServerCertHash;

                TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                socketInformation.Client = client;
                // Connects to the local relay port recorded for this endpoint, not to the device
                // itself.
                client.Connect(LocalLoopbackAddress, (int)clientInformation.Port);

                // Create an SSL stream that will close the client's stream.
                SslStream sslStream = new SslStream(
                    client.GetStream(),
                    false,
                    socketInformation.RemoteCertificateValidationSink,
                    socketInformation.LocalCertificateSelectionSink);

                socketInformation.Stream = sslStream;

                // The server name must match the name on the server certificate.
                sslStream.AuthenticateAsClient(LocalLoopbackAddress, null, CommonUtils.GetSupportedSslProtocolType(false), false);
                if (!sslStream.IsEncrypted || !sslStream.IsSigned)
                {
                    MeshLogger.Log(
                        MeshLogger.Message.Exception,
                        "RedirectionSession.OpenSink fails. SslStream is not encrypted or not signed.");
                    return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
                }

                lock (_socketManagementLock)
                {
                    // Registered only after TLS is authenticated, so the other sinks never see a
                    // connection that is half open.
                    _socketTransportTable[connectionId] = socketInformation;
                }

                // wait asynchrously for receving data
                socketInformation.Stream.BeginRead(
                    socketInformation.Buffer,
                    0,
                    socketInformation.Buffer.Length,
                    OnDataHandler,
                    connectionId);

                return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
            }
            catch (Exception e)
            {
                // Closing the TcpClient also closes the stream it owns. The entry was never added
                // to the table on this path, so nothing else needs to be cleaned up.
                socketInformation.Client?.Close();
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OpenSink fails. {e}");
                return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
            }
        }

        /// <summary>
        /// This is a callback function for which will be invoked when user stops IDER + SoL .
        /// </summary>
        /// <param name="connectionId">connection id that associated with this redirection</param>
        /// <returns>0: Success, 1: Unspecified failure</returns>
        private int CloseSink(uint connectionId)
        {
            try
            {
                lock (_socketManagementLock)
                {
                    if (!_socketTransportTable.TryGetValue(
                        connectionId, out SocketInformation socketInformation))
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Information,
                            $"RedirectionSession.CloseSink: Cannot get the target connection id {connectionId} in tracking table.");
                        // An unknown id still returns Success, so closing twice, or closing after
                        // Close() cleared the table, is harmless.
                        return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                    }

                    // Close and remove client from ImrSdk will be done in StopSession.
                    socketInformation.Client?.Close();

                    _socketTransportTable.Remove(connectionId);
                    return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OpenSink fails. {e}");
                return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
            }
        }

        /// <summary>
        /// This function is invoked when ImrSDK recevies data from device. Will transmit data send by device to client.
        /// </summary>
        /// <param name="buffer">a byte array buffer that contains redirection data to be sent</param>
        /// <param name="length">length of data bytes that to be sent</param>
        /// <param name="connectionId">connection id that associated with this redirection</param>
        /// <returns>0: Success, 1: Unspecified failure</returns>
        private int ReceiveSink(IntPtr buffer, ref uint length, uint connectionId)
        {
            try
            {
                lock (_socketManagementLock)
                {
                    if (!_socketTransportTable.TryGetValue(
                        connectionId, out SocketInformation socketInformation))
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Information,
                            $"RedirectionSession.ReceiveSink: Cannot get the target connection id {connectionId} in tracking table.");
                        // Reports Success with zero bytes, so a connection that has already closed
                        // does not raise an error in the SDK.
                        length = 0;
                        return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                    }

                    // Assumes OnDataHandler queued a buffer before calling ImrReadyReadSock. If
                    // the list is empty this throws, and the catch below reports Failure.
                    byte[] data = (byte[])(socketInformation.ReadBuffers[0]);
                    // Each queued chunk is handed over only once, in arrival order. A chunk
                    // removed here is lost if the size check below fails.
                    socketInformation.ReadBuffers.RemoveAt(0);

                    // Here length is the SDK's buffer capacity. On success it is overwritten with
                    // the number of bytes copied.
                    if (length < data.Length)
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Exception,
                            $"RedirectionSession.ReceiveSink fails. For connection {connectionId}, the receive buffer (size {length}) < the received data size {data.Length}.");
                        return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
                    }

                    Marshal.Copy(data, 0, buffer, data.Length);
                    length = (uint)data.Length;
                    return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OpenSink fails. {e}");
                return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
            }
        }

        /// <summary>
        /// This function is invoked when ImrSDK sends data to device. Will transmit data send by client to device.
        /// 
        /// Sleep for the configured delay before sending data to RMC, becasue the current Manageability Server Redirection implementation does not 
        /// have an efficient "flow control" mechanism. This can be validated in two ways:
        /// 1) A local unit test (e.g., copy a big file(hundreds of MBytes) from EMA to ME folder)
        /// 2) Debug and check the Redirection data flow (from client to MS). This will lead to lost Redirection data issue and
        /// therefore will cause Redirection run time error. Because normally most of the RFB traffic is coming from device side,
        /// this mechanism should be fine to unblock users now.
        /// </summary>
        /// <param name="buffer">a byte array buffer that contains redirection data to be sent</param>
        /// <param name="length">length of data bytes that to be sent</param>
        /// <param name="connectionId">connection id that associated with this redirection</param>
        /// <returns>0: Success, 1: Unspecified failure</returns>
        private int SendSink(IntPtr buffer, uint length, uint connectionId)
        {
            try
            {
                // Runs before the lock is taken, so the delay does not block OnDataHandler or the
                // other sinks for this period.
                Thread.Sleep(_sendDelayInMilliSecond);

                lock (_socketManagementLock)
                {
                    // Get the target socket info by connection id
                    if (!_socketTransportTable.TryGetValue(connectionId, out SocketInformation socketInformation))
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Information,
                            $"RedirectionSession.SendSink: Cannot get the target connection id {connectionId} in tracking table.");
                        return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                    }

                    // Send mesaage to device
                    byte[] data = new byte[length];
                    // The native buffer is copied into managed memory first, because
                    // SslStream.Write needs a byte array.
                    Marshal.Copy(buffer, data, 0, (int)length);
                    socketInformation.Stream?.Write(data, 0, data.Length);

                    return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResOk);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OpenSink fails. {e}");
                return Convert.ToInt32(AmtImrSdkTypes.ImrResult.ImrResError);
            }
        }

        /// <summary>
        /// Callback for Socket.BeginRead to process data returned from device. The flow is:
        /// 1. Read data from device
        /// 2. Store data in stream buffer (socketInformation.ReadBuffers)
        /// 3. Notify ImrSDK that data is ready by calling ImrReadyReadSock API
        /// 4. Wait for next data from device
        /// </summary>
        /// <param name="ar">Represents the status of an asynchronous operation.</param>
        private void OnDataHandler(IAsyncResult ar)
        {
            uint connectionId = (uint)ar.AsyncState;
            SocketInformation socketInformation;
            int bytesRead;

            lock (_socketManagementLock)
            {
                if (!_socketTransportTable.TryGetValue(
                    connectionId, out socketInformation))
                {
                    MeshLogger.Log(
                        MeshLogger.Message.Information,
                        $"RedirectionSession.OnDataHandler: Cannot get the target connection id {connectionId} in tracking table.");
                    return;
                }
            }

            // This read is guaranteed not to block because the read callback is only invoked
            // when data has already arrived.
            try
            {
                // A return of 0 means the peer closed the stream. No new BeginRead is issued, so
                // the receive loop for this connection ends here.
                bytesRead = socketInformation.Stream.EndRead(ar);
                if (bytesRead == 0)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OnDataHandler fails at Stream.EndRead. {e}");
                return;
            }

            lock (_socketManagementLock)
            {
                // Store the received data in buffer
                byte[] data = new byte[bytesRead];
                Array.Copy(socketInformation.Buffer, 0, data, 0, bytesRead);
                socketInformation.ReadBuffers.Add(data);
            }

            // Notify that data is ready, invoke ReceiveSink for spefic connectionId.
            // 
            // Note: The ImrReadyReadSock will NOT be called in the lock, because the
            //      ReceiveSink acquires the _socketManagementLock, which forces
            //      the OnDataHandler to release the _socketManagementLock before
            //      calling ReceiveSink.
            _amtImrSdkWrapper.ImrReadyReadSock(connectionId);

            // Get the next data from device
            try
            {
                socketInformation.Stream.BeginRead(
                    socketInformation.Buffer,
                    0,
                    socketInformation.Buffer.Length,
                    OnDataHandler,
                    connectionId);
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Exception,
                    $"RedirectionSession.OnDataHandler fails at Stream.BeginRead. {e}");
            }
        }

        /// <summary>
        /// Add the client for redirection session to tracking table.
        /// </summary>
        /// <param name="endpointId">String representation of GUID (including {})</param>
        /// <param name="port">CIRA port or "Device IP"</param>
        /// <param name="isCiraConnected">Flag that indicates whether client is CIRA device.</param>
        /// <param name="amtTlsServerCertHash">The hash of certificate used by AMT</param>
        /// <param name="clientInfo">out Clinet info structure</param>
        /// <returns></returns>
        private AmtImrSdkTypes.Status AddNewClientIntoTracking(
            string endpointId,
            uint port,
            bool isCiraConnected,
            string amtTlsServerCertHash,
            out ClientInformation clientInfo)
        {
            AmtImrSdkTypes.Status res = new AmtImrSdkTypes.Status
            {
                Result = AmtImrSdkTypes.ImrResult.ImrResError
            };
            clientInfo = default(ClientInformation);

            lock (this._clientManagementLock)
            {
                // check if the session exist (in case the client does not invoke StopSession)
                if (this._clientTable.ContainsKey(endpointId))
                {
                    res.ResultString = "USBR session already exists for endpoint " + endpointId + ".";
                    return res;
                }

                AmtImrSdkTypes.ImrClientType clientType = isCiraConnected ? AmtImrSdkTypes.ImrClientType.CliTcp : AmtImrSdkTypes.ImrClientType.CliTls;

                // Add Client to ImrSDK
                res = _amtImrSdkWrapper.ImrAddClient(clientType, this._dummyClientIp.ToString(), Guid.Empty, out var imrSdkClientId);
                // Initialize is retried once, lazily. A second NotInitialized or any other failure
                // is returned unchanged.
                if (res.Result == AmtImrSdkTypes.ImrResult.ImrResNotInitialized)
                {
                    // initialize and try again
                    Initialize();
                    res = _amtImrSdkWrapper.ImrAddClient(clientType, this._dummyClientIp.ToString(), Guid.Empty, out imrSdkClientId);
                }

                if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
                {
                    return res;
                }

                // The counter is advanced only after a successful add, so every registered client
                // got a distinct fake IP string ("1", "2", ...). A uint would wrap to 0 after
                // 4294967295 adds.
                this._dummyClientIp++;

                // Store the port and isCiraConnected flags into the record. The port will be used by SocketOpenSink.
                clientInfo = new ClientInformation
                {
                    ImrSdkClientId = imrSdkClientId,
                    Port = port,
                    IsCiraConnected = isCiraConnected,
                    AmtTlsServerCertHash = amtTlsServerCertHash
                };
                _clientTable.Add(endpointId, clientInfo);
            }

            return res;
        }

        /// <summary>
        /// Check the files can be obtained.
        /// </summary>
        /// <param name="imgFile"></param>
        /// <param name="isoFile"></param>
        /// <returns></returns>
        private AmtImrSdkTypes.Status CheckFileAccess(string imgFile, string isoFile)
        {
            AmtImrSdkTypes.Status res = new AmtImrSdkTypes.Status
            {
                Result = AmtImrSdkTypes.ImrResult.ImrResOk,
                ResultString = string.Empty
            };

            // Both files must exist. If either one is missing, the same message is returned.
            if (!_fileSystemUtils.FileExists(imgFile) || !_fileSystemUtils.FileExists(isoFile))
            {
                res.Result = AmtImrSdkTypes.ImrResult.ImrResError;
                res.ResultString = "Image file cannot be accessed.";
            }

            return res;
        }

        /// <summary>
        /// Stops IDER+SOL session based on correct order of API functions.
        /// </summary>
        /// <param name="clientId">target client id</param>
        /// <param name="endpointId">taregt endpoint id</param>
        /// <param name="stage">Stage of IDER+SOL start session from where status clean up has to be started</param>
        /// <returns></returns>
        private AmtImrSdkTypes.Status StopSessionBasedOnStage(uint clientId, string endpointId, ErrorHandlingStageForStartSession stage)
        {
            AmtImrSdkTypes.Status res = new AmtImrSdkTypes.Status
            {
                Result = AmtImrSdkTypes.ImrResult.ImrResError,
                ResultString = "No action is performed."
            };

            lock (this._clientManagementLock)
            {
                // StartFromDisable is the lowest value, so this block runs only for a full stop.
                // The CloseSession and RemoveClient stages skip it.
                if (stage <= ErrorHandlingStageForStartSession.StartFromDisable)
                {
                    AmtImrSdkTypes.IderDeviceCmd deviceCMD = new AmtImrSdkTypes.IderDeviceCmd
                    {
                        PrimaryDevOperation = AmtImrSdkTypes.SetOperation.IderDisable,
                        PrimaryDevOperationTiming = AmtImrSdkTypes.SetOption.IderSetImmediately,
                        SecondaryDevOperation = AmtImrSdkTypes.SetOperation.IderNop,
                        SecondaryDevOperationTiming = AmtImrSdkTypes.SetOption.IderSetImmediately
                    };

                    res = _amtImrSdkWrapper.ImrIderSetDeviceState(
                        clientId,
                        deviceCMD,
                        out AmtImrSdkTypes.IderDeviceResult _);

                    if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Exception,
                            $"HandleStartSessionError - ImrIderSetDeviceState fails with error: " + res.ResultString);
                    }
                }

                if (stage <= ErrorHandlingStageForStartSession.StartFromCloseSession)
                {
                    res = _amtImrSdkWrapper.ImrIderCloseSession(
                        clientId);
                    if (res.Result != AmtImrSdkTypes.ImrResult.ImrResOk)
                    {
                        MeshLogger.Log(
                            MeshLogger.Message.Exception,
                            $"HandleStartSessionError - ImrIderCloseSession fails with error: " + res.ResultString);
                    }
                }

                // Runs for every stage. The ImrSdk client is always released, because every caller
                // already holds a client id from ImrAddClient.
                if (stage <= ErrorHandlingStageForStartSession.StartFromRemoveClient)
                {
                    res = _amtImrSdkWrapper.ImrRemoveClient(
                        clientId);
                    // No error message here, becasue if the session is closed by the remote peer (disconnected CIRA session), 
                    // ImrRemoveClient will also fail, which is expected
                }

                // The entry is removed whatever the SDK calls returned, so a failed teardown still
                // frees the endpoint for a new StartSession.
                _clientTable.Remove(endpointId);

                return res;
            }
        }
    }
}
