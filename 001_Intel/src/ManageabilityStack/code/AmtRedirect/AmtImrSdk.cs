using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace ManageabilityStack.code.AmtRedirect
{
    /// <summary>
    /// C# wrapper class for IMR SDK (Integrated Management Redirection SDK)
    /// </summary>
    public class AmtImrSdk : IAmtImrSdk
    {
        #region Public Methods

        /// <summary>
        /// Initializes the underlying IMR instance
        /// </summary>
        /// <param name="imrPath">IMR library path</param>
        /// <param name="version">Version information</param>
        /// <returns>Status object</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the IMR library path does not exist</exception>
        public AmtImrSdkTypes.Status ImrInit(string imrPath, out AmtImrSdkTypes.ImrVersion version)
        {
            // A blank path becomes null, which lets the native library choose its own default
            // location.
            if (!string.IsNullOrWhiteSpace(imrPath))
            {
                if (!File.Exists(imrPath))
                {
                    throw new System.IO.FileNotFoundException(imrPath + " file does not exist");
                }
            }
            else
            {
                imrPath = null;
            }

            // Structure size=2*ushort
            IntPtr versionPtr = Marshal.AllocHGlobal(32);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_Init(versionPtr, imrPath);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                version.Major = (ushort)Marshal.ReadInt16(versionPtr, 0);
                version.Minor = (ushort)Marshal.ReadInt16(versionPtr, 2);
            }
            else
            {
                version = new AmtImrSdkTypes.ImrVersion();
            }

            Marshal.FreeHGlobal(versionPtr);
            return status;
        }

        /// <summary>
        /// Initializes the underlying IMR instance with callback handlers
        /// </summary>
        /// <param name="imrPath">IMR library path</param>
        /// <param name="openSink">Open connection callback handler</param>
        /// <param name="closeSink">Close connection callback handler</param>
        /// <param name="receiveSink">Receive data callback handler</param>
        /// <param name="sendSink">Send data callback handler</param>
        /// <param name="version">Version information</param>
        /// <returns>Status object</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the IMR library path does not exist</exception>
        /// <exception cref="System.ArgumentNullException">Thrown if any of the passed callback handlers are null</exception>
        public AmtImrSdkTypes.Status ImrInitEx(
            string imrPath,
            AmtImrSdkTypes.OpenHandler openSink,
            AmtImrSdkTypes.CloseHandler closeSink,
            AmtImrSdkTypes.ReceiveHandler receiveSink,
            AmtImrSdkTypes.SendHandler sendSink,
            out AmtImrSdkTypes.ImrVersion version)
        {
            if (!string.IsNullOrWhiteSpace(imrPath))
            {
                if (!File.Exists(imrPath))
                {
                    throw new System.IO.FileNotFoundException(imrPath + " file does not exist");
                }
            }
            else
            {
                imrPath = null;
            }

            if (openSink == null) throw new System.ArgumentNullException("openSink");
            if (closeSink == null) throw new System.ArgumentNullException("closeSink");
            if (receiveSink == null) throw new System.ArgumentNullException("receiveSink");
            if (sendSink == null) throw new System.ArgumentNullException("sendSink");

            // The order open, close, receive, send must match what the native library expects. The
            // caller must keep the delegates alive for as long as the library can call them,
            // because only function pointers are passed.
            IntPtr[] sinkFuncs = new IntPtr[4];
            sinkFuncs[0] = Marshal.GetFunctionPointerForDelegate(openSink);
            sinkFuncs[1] = Marshal.GetFunctionPointerForDelegate(closeSink);
            sinkFuncs[2] = Marshal.GetFunctionPointerForDelegate(receiveSink);
            sinkFuncs[3] = Marshal.GetFunctionPointerForDelegate(sendSink);

            // Structure size=2*ushort
            IntPtr versionPtr = Marshal.AllocHGlobal(32);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_InitEx(versionPtr, imrPath, sinkFuncs);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                version.Major = (ushort)Marshal.ReadInt16(versionPtr, 0);
                version.Minor = (ushort)Marshal.ReadInt16(versionPtr, 2);
            }
            else
            {
                version = new AmtImrSdkTypes.ImrVersion();
            }

            Marshal.FreeHGlobal(versionPtr);
            return status;
        }

        /// <summary>
        /// Notifies the IMR library that data is available to be read
        /// </summary>
        /// <param name="connectionId">Connection ID</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrReadyReadSock(uint connectionId)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_ReadyReadSock(connectionId);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Uninitializes the underlying IMR instance
        /// </summary>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrClose()
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_Close();
            return GetErrorFromResult(nativeResult);
        }
        #endregion

        #region IrdController

        /// <summary>
        /// Sets certificate information which will be used during iDER session establishment
        /// </summary>
        /// <param name="rootCertPath">File path ot root certificate</param>
        /// <param name="privateCertPath">File path to client certificate</param>
        /// <param name="privateCertPass">Private key associated with client certificate</param>
        /// <returns>Status object</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if root certificate path or client certificate path do not exist</exception>
        /// <exception cref="System.ArgumentNullException">Thrown if root certificate path is null</exception>
        public AmtImrSdkTypes.Status ImrSetCertificateInfo(string rootCertPath, string privateCertPath, string privateCertPass)
        {
            if (string.IsNullOrWhiteSpace(rootCertPath))
                throw new ArgumentNullException("rootCertPath");

            if (!File.Exists(rootCertPath))
                throw new FileNotFoundException(rootCertPath + " file does not exist");

            // if privateCertPath is set to empty the client will generate a self-signed certificate. if it's null, then
            // it means there is no client certificate
            string passwd = privateCertPass;
            // A null certificate path means no client certificate, so any password is dropped. An
            // empty path is passed through so that a self-signed certificate is generated, and the
            // file check is skipped.
            if (privateCertPath == null)
            {
                passwd = null;
            }
            else if (privateCertPath != string.Empty && !File.Exists(privateCertPath))
            {
                throw new FileNotFoundException(privateCertPath + " file does not exist");
            }

            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SetCertificateInfo(
                rootCertPath,
                privateCertPath,
                passwd);

            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Sets the common name of the client certificate sent to the remote device during TLS
        /// authentication
        /// </summary>
        /// <param name="commonName">Common name of the client certificate</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSetClientCertificate(string commonName)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SetClientCertificate(commonName);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Adds new client to IMR for making communication
        /// </summary>
        /// <param name="clientType">Client type. Whether to use CIRA or LMS.</param>
        /// <param name="clientAddress">Client address for sending commands via CIRA</param>
        /// <param name="clientGuid">Client guid address for sending commands via LMS</param>
        /// <param name="clientId">Number by which the IMR will identify the added client</param>
        /// <returns>Status object</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if client address is null or empty</exception>
        public AmtImrSdkTypes.Status ImrAddClient(AmtImrSdkTypes.ImrClientType clientType, string clientAddress, Guid clientGuid, out uint clientId)
        {
            if (string.IsNullOrEmpty(clientAddress))
                throw new ArgumentNullException("clientAddress");

            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_AddClient(
                clientType,
                clientAddress,
                clientGuid == Guid.Empty ? null : clientGuid.ToByteArray(),
                out clientId);

            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Removes a client from the IMR
        /// </summary>
        /// <param name="clientId">Client ID of client to remove</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrRemoveClient(uint clientId)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_RemoveClient(clientId);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Removes all clients from the IMR
        /// </summary>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrRemoveAllClients()
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_RemoveAllClients();
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Retrieves all client IDs of the clients currently added to the IMR
        /// </summary>
        /// <param name="clients">List of client IDs of the clients currently added to the IMR</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrGetAllClients(out List<uint> clients)
        {
            int getNum;
            // The first call passes no buffer and only asks for the count. The second call fills a
            // buffer of 4 bytes per ID.
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_GetAllClients(IntPtr.Zero, out getNum);
            clients = new List<uint>();
            AmtImrSdkTypes.Status status;
            if (nativeResult != AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                status = GetErrorFromResult(nativeResult);
                return status;
            }

            IntPtr retBuffer = Marshal.AllocHGlobal(4 * getNum);
            nativeResult = AmtImrImports64.IMR_GetAllClients(retBuffer, out getNum);
            status = GetErrorFromResult(nativeResult);
            if (nativeResult == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                for (int i = 0; i < getNum; ++i)
                {
                    clients.Add((uint)Marshal.ReadInt32(retBuffer, i * 4));
                }
            }

            Marshal.FreeHGlobal(retBuffer);
            return status;
        }

        /// <summary>
        /// Retrieves addition information of a client associated with a clientId
        /// </summary>
        /// <param name="clientId">Client ID of client to fetch information</param>
        /// <param name="info">Additional client information including client type, client address and client GUID</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrGetClientInfo(uint clientId, out AmtImrSdkTypes.ClientInfo info)
        {
            IntPtr retBuffer = Marshal.AllocHGlobal(148);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_GetClientInfo(clientId, retBuffer);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            info = new AmtImrSdkTypes.ClientInfo();
            if (nativeResult == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                info.Type = (AmtImrSdkTypes.ImrClientType)Marshal.ReadInt32(retBuffer, 0);
                // The 148-byte buffer holds a 4-byte type, the address text up to offset 132, and
                // a 16-byte GUID at offset 132.
                string str = Marshal.PtrToStringAnsi(retBuffer, 132);
                // Strip leading unwanted characters at start of out string. Many native arrays in the
                // IMR library seem to start at the index 4
                str = str.Substring(4);
                int index = str.IndexOf("\0", StringComparison.Ordinal);
                // If no terminator appears within the address area, the address is reported as
                // empty and is not truncated.
                if (index < 0)
                {
                    info.Address = string.Empty;
                }
                else
                {
                    str = str.Substring(0, index);
                    info.Address = str;
                }

                byte[] guid = new byte[16];
                for (int i = 0; i < 16; ++i)
                {
                    guid[i] = Marshal.ReadByte(retBuffer, i + 132);
                }

                info.Guid = new Guid(guid);
            }

            Marshal.FreeHGlobal(retBuffer);
            return status;
        }

        /// <summary>
        /// Opens a TCP IDER session
        /// </summary>
        /// <param name="clientId">Client ID of client to which the IDER session will be established</param>
        /// <param name="sessionParams">Parameters which will be used for establishing the session</param>
        /// <param name="proxyInfo">Socks proxy information used for tunneled iDER sessions</param>
        /// <param name="timeOut">Timeouts for AMT communication</param>
        /// <param name="drive0">Path to iso image or floppy image</param>
        /// <param name="drive1">Path to iso image or floppy image</param>
        /// <returns>Status object</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the drive0 or drive1 values are null</exception>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the drive0 or drive1 files do not exist</exception>
        public AmtImrSdkTypes.Status ImrIderOpenTcpSessionEx(
            uint clientId,
            AmtImrSdkTypes.TcpSessionParams sessionParams,
            AmtImrSdkTypes.SocksProxy proxyInfo,
            AmtImrSdkTypes.IderTimeOut timeOut,
            string drive0,
            string drive1)
        {
            if (drive0 == null)
                throw new ArgumentNullException("drive0");

            if (!File.Exists(drive0))
                throw new FileNotFoundException("The file " + drive0 + " cannot be accessed.");

            if (drive1 == null)
                throw new ArgumentNullException("drive1");

            if (!File.Exists(drive1))
                throw new FileNotFoundException("The file " + drive1 + " cannot be accessed.");

            byte[] sessionParamsBytes = GetTcpSessionParams(sessionParams, proxyInfo);

            // Section 4.6.1.1.1, AMT Serial Port Redirection (SPR) and Emulation (iDER) specification
            IntPtr touts = Marshal.AllocHGlobal(6);
            Marshal.WriteInt16(touts, 0, (short)timeOut.Rx);
            Marshal.WriteInt16(touts, 2, (short)timeOut.Tx);
            Marshal.WriteInt16(touts, 4, (short)timeOut.Hb);

            AmtImrSdkTypes.ImrResult nativeResult =
                AmtImrImports64.IMR_IDEROpenTCPSessionEx(clientId, sessionParamsBytes, touts, drive0, drive1);

            Marshal.FreeHGlobal(touts);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Sets an option of a client
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="option">Option to set</param>
        /// <param name="arg">Value of the option</param>
        /// <param name="argLen">Length of the value in bytes</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSetOpt(uint clientId, uint option, IntPtr arg, int argLen)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SetOpt(clientId, option, arg, argLen);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Reads an option of a client
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="option">Option to read</param>
        /// <param name="arg">Buffer that receives the value</param>
        /// <param name="argLen">Size of the buffer in bytes</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrGetOpt(uint clientId, uint option, IntPtr arg, int argLen)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_GetOpt(clientId, option, arg, ref argLen);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Opens a TCP SOL session
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="loginParams">Login parameters for AMT authentication</param>
        /// <param name="touts">Session timeouts</param>
        /// <param name="loopback">Loopback mode</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSolOpenTcpSession(uint clientId, byte[] loginParams, IntPtr touts, AmtImrSdkTypes.SolLoopbackMode loopback)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SOLOpenTCPSession(clientId, loginParams, touts, loopback);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Opens a TCP SOL session with extended parameters
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="paramsEx">Extended session parameters</param>
        /// <param name="touts">Session timeouts</param>
        /// <param name="loopback">Loopback mode</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSolOpenTcpSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, AmtImrSdkTypes.SolLoopbackMode loopback)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SOLOpenTCPSessionEx(clientId, paramsEx, touts, loopback);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Closes a TCP SOL session
        /// </summary>
        /// <param name="clientId">Client ID of client whose session will be closed</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSolCloseSession(uint clientId)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SOLCloseSession(clientId);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Sends text over a SOL session
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="data">Text to send</param>
        /// <param name="len">Number of bytes to send</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSolSendText(uint clientId, byte[] data, int len)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SOLSendText(clientId, data, len);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Receives text from a SOL session
        /// </summary>
        /// <param name="clientId">Client ID of the client</param>
        /// <param name="data">Buffer that receives the text</param>
        /// <param name="len">Size of the buffer; receives the number of bytes read</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrSolReceiveText(uint clientId, IntPtr data, ref int len)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_SOLReceiveText(clientId, data, ref len);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Closes a TCP IDER session
        /// </summary>
        /// <param name="clientId">Client ID of client whose session will be closed</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrIderCloseSession(uint clientId)
        {
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_IDERCloseSession(clientId);
            return GetErrorFromResult(nativeResult);
        }

        /// <summary>
        /// Retrieves the features supported by the IDER device
        /// </summary>
        /// <param name="clientId">Client ID of client whose features will be fetched</param>
        /// <param name="supportedFeatures">Supported features</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrIderClientFeatureSupported(uint clientId, out AmtImrSdkTypes.FeaturesSupported supportedFeatures)
        {
            IntPtr ptr = Marshal.AllocHGlobal(128);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_IDERClientFeatureSupported(clientId, ptr);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                supportedFeatures.IderDevPrimary = Marshal.ReadInt32(ptr, 0) != 0;
                supportedFeatures.IderDevSecondary = Marshal.ReadInt32(ptr, 4) != 0;
            }
            else
            {
                supportedFeatures.IderDevPrimary = false;
                supportedFeatures.IderDevSecondary = false;
            }

            Marshal.FreeHGlobal(ptr);
            return status;
        }

        /// <summary>
        /// Retrieves the IDER device state
        /// </summary>
        /// <param name="clientId">Client ID of client whose device state will be fetched</param>
        /// <param name="state">Device state</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrIderGetDeviceState(uint clientId, out AmtImrSdkTypes.IderDeviceState state)
        {
            IntPtr ptr = Marshal.AllocHGlobal(16);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_IDERGetDeviceState(clientId, ptr);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                state.PrimaryDefault = (AmtImrSdkTypes.DeviceState)Marshal.ReadInt32(ptr, 0);
                state.PrimaryCurrent = (AmtImrSdkTypes.DeviceState)Marshal.ReadInt32(ptr, 4);
                state.SecondaryDefault = (AmtImrSdkTypes.DeviceState)Marshal.ReadInt32(ptr, 8);
                state.SecondaryCurrent = (AmtImrSdkTypes.DeviceState)Marshal.ReadInt32(ptr, 12);
            }
            else
            {
                state = new AmtImrSdkTypes.IderDeviceState();
            }

            Marshal.FreeHGlobal(ptr);
            return status;
        }

        /// <summary>
        /// Sets the IDER device state
        /// </summary>
        /// <param name="clientId">Client ID of client whose device state will be set</param>
        /// <param name="deviceCmd">IDER commands</param>
        /// <param name="deviceResult">Result of setting IDER device state</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrIderSetDeviceState(
            uint clientId,
            AmtImrSdkTypes.IderDeviceCmd deviceCmd,
            out AmtImrSdkTypes.IderDeviceResult deviceResult)
        {
            byte[] param;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(BitConverter.GetBytes((int)deviceCmd.PrimaryDevOperation), 0, 4);
                ms.Write(BitConverter.GetBytes((int)deviceCmd.PrimaryDevOperationTiming), 0, 4);
                ms.Write(BitConverter.GetBytes((int)deviceCmd.SecondaryDevOperation), 0, 4);
                ms.Write(BitConverter.GetBytes((int)deviceCmd.SecondaryDevOperationTiming), 0, 4);
                param = ms.ToArray();
            }

            IntPtr ptr = Marshal.AllocHGlobal(8);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_IDERSetDeviceState(clientId, param, ptr);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                deviceResult.PrimaryDevResult = (AmtImrSdkTypes.SetResult)Marshal.ReadInt32(ptr, 0);
                deviceResult.SecondaryDevResult = (AmtImrSdkTypes.SetResult)Marshal.ReadInt32(ptr, 4);
            }
            else
            {
                deviceResult = new AmtImrSdkTypes.IderDeviceResult();
            }

            Marshal.FreeHGlobal(ptr);
            return status;
        }

        /// <summary>
        /// Retrieves the IDER statistics
        /// </summary>
        /// <param name="clientId">Client ID of client whose statistics will be retrieved</param>
        /// <param name="statistics">IDER statistics</param>
        /// <returns>Status object</returns>
        public AmtImrSdkTypes.Status ImrIderGetSessionStatistics(uint clientId, out AmtImrSdkTypes.IderStatistics statistics)
        {
            IntPtr ptr = Marshal.AllocHGlobal(40);
            AmtImrSdkTypes.ImrResult nativeResult = AmtImrImports64.IMR_IDERGetSessionStatistics(clientId, ptr);
            AmtImrSdkTypes.Status status = GetErrorFromResult(nativeResult);
            if (status.Result == AmtImrSdkTypes.ImrResult.ImrResOk)
            {
                statistics.ErrorState = Marshal.ReadInt32(ptr, 0) != 0;
                statistics.DataTransfer = Marshal.ReadInt32(ptr, 4) != 0;
                // NumReopen is read as 16 bits at offset 8, and the next field starts at offset
                // 12.
                statistics.NumReopen = (uint)Marshal.ReadInt16(ptr, 8);
                statistics.NumError = (uint)Marshal.ReadInt32(ptr, 12);
                statistics.NumReset = (uint)Marshal.ReadInt32(ptr, 16);
                statistics.LastCmdLength = (uint)Marshal.ReadInt32(ptr, 20);
                statistics.DataSent = (uint)Marshal.ReadInt32(ptr, 24);
                statistics.DataReceived = (uint)Marshal.ReadInt32(ptr, 28);
                statistics.PacketsSent = (uint)Marshal.ReadInt32(ptr, 32);
                statistics.PacketsReceived = (uint)Marshal.ReadInt32(ptr, 36);
            }
            else
            {
                statistics = new AmtImrSdkTypes.IderStatistics();
            }

            Marshal.FreeHGlobal(ptr);
            return status;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Retrieve the error string associated to the IMR result
        /// </summary>
        /// <param name="result">IMR result</param>
        /// <returns>Status object containing the IMR result and corresponding error string</returns>
        private AmtImrSdkTypes.Status GetErrorFromResult(AmtImrSdkTypes.ImrResult result)
        {
            int errorLen;
            AmtImrImports64.IMR_GetErrorStringLen(result, out errorLen);
            string resultString = string.Empty;
            if (errorLen > 0)
            {
                IntPtr retBuffer = Marshal.AllocHGlobal(errorLen);
                AmtImrImports64.IMR_GetErrorString(result, retBuffer);
                // errorLen includes the terminating null character, so one is subtracted.
                resultString = Marshal.PtrToStringAnsi(retBuffer, errorLen - 1);
                Marshal.FreeHGlobal(retBuffer);
            }

            return new AmtImrSdkTypes.Status { Result = result, ResultString = resultString };
        }

        /// <summary>
        /// Convert session parameters to byte array required by IMR_IDEROpenTCPSessionEx
        /// </summary>
        /// <param name="sessionParams">IDER session parameters for AMT authentication</param>
        /// <param name="proxyInfo">Socks proxy information for tunneled iDER sessions</param>
        /// <returns>IDER session parameters as byte array</returns>
        private static byte[] GetTcpSessionParams(AmtImrSdkTypes.TcpSessionParams sessionParams, AmtImrSdkTypes.SocksProxy proxyInfo)
        {
            if (sessionParams.UserName == null)
            {
                throw new ArgumentException("UserName in sessionParams is null.");
            }

            if (sessionParams.Password == null)
            {
                throw new ArgumentException("Password in sessionParams is null.");
            }

            byte[] sessionParamsBytes;
            // The layout is version(4), user(128), password(128), proxy flag(4), proxy
            // server(128), proxy port(4), proxy user(128), proxy password(128), for 652 bytes in
            // total. The size stays the same whether or not a proxy is used.
            using (MemoryStream ms = new MemoryStream(4 + 128 + 128 + 4 + 128 + 4 + 128 + 128))
            {
                ms.Write(BitConverter.GetBytes(2), 0, 4); // Credential version which tells IMR_IDEROpenTCPSessionEx what length the credential bytes array is supposed to be.
                byte[] buf = new byte[128];
                // The length is capped at 128 characters, not 128 bytes. Multibyte UTF-8 text
                // longer than about 128 bytes makes GetBytes throw ArgumentException.
                Encoding.UTF8.GetBytes(sessionParams.UserName, 0, Math.Min(sessionParams.UserName.Length, 128), buf, 0);
                ms.Write(buf, 0, buf.Length);
                buf = new byte[128];
                Encoding.UTF8.GetBytes(sessionParams.Password, 0, Math.Min(sessionParams.Password.Length, 128), buf, 0);
                ms.Write(buf, 0, buf.Length);
                if (proxyInfo == null)
                {
                    // A flag value of 0 means no proxy. Zero-filled proxy fields keep the total
                    // length fixed.
                    ms.Write(BitConverter.GetBytes(0), 0, 4);
                    buf = new byte[128 + 4 + 128];
                    ms.Write(buf, 0, buf.Length);
                }
                else
                {
                    ms.Write(BitConverter.GetBytes(1), 0, 4);
                    buf = new byte[128];
                    Encoding.UTF8.GetBytes(proxyInfo.Server, 0, Math.Min(proxyInfo.Server.Length, 128), buf, 0);
                    ms.Write(buf, 0, buf.Length);
                    ms.Write(BitConverter.GetBytes(proxyInfo.Port), 0, 4);
                    if (proxyInfo.SessionPar.UserName != null && proxyInfo.SessionPar.Password != null)
                    {
                        buf = new byte[128];
                        Encoding.UTF8.GetBytes(proxyInfo.SessionPar.UserName, 0, Math.Min(proxyInfo.SessionPar.UserName.Length, 128), buf, 0);
                        ms.Write(buf, 0, buf.Length);
                        buf = new byte[128];
                        Encoding.UTF8.GetBytes(proxyInfo.SessionPar.Password, 0, Math.Min(proxyInfo.SessionPar.Password.Length, 128), buf, 0);
                        ms.Write(buf, 0, buf.Length);
                    }
                    else
                    {
                        // Proxy credentials are sent only when both the user name and password are
                        // present. Otherwise both fields are zero-filled.
                        buf = new byte[128 * 2];
                        ms.Write(buf, 0, buf.Length);
                    }
                }

                sessionParamsBytes = ms.ToArray();
            }

            return sessionParamsBytes;
        }
        #endregion
    }
}
