/*
 * Declares the contract for initialization, TLS certificate setup, client registration, and Serial
 * over LAN and IDE-R sessions. Every method returns a Status and passes other results back through
 * out or ref parameters. ImrAddClient yields the client id that the later methods take first.
 */
using System.Collections.Generic;
using static ManageabilityStack.code.AmtRedirect.AmtImrSdkTypes;

namespace ManageabilityStack.code.AmtRedirect
{
	public interface IAmtImrSdk
	{
		//------------------------------------------------------------------------
		// IMR initialization
		Status ImrInit(string imrPath, out ImrVersion version);
		/// <summary>
		/// Same as ImrInit, but also takes the four handler delegates for open, close, receive and
		/// send events.
		/// </summary>
		Status ImrInitEx(string imrPath,
			OpenHandler openSink,
			CloseHandler closeSink,
			ReceiveHandler receiveSink,
			SendHandler sendSink,
			out ImrVersion version);
		/// <summary>
		/// Takes a connection id rather than a client id, unlike the client-scoped methods below.
		/// </summary>
		Status ImrReadyReadSock(uint connectionId);
		Status ImrClose();

		//------------------------------------------------------------------------
		// Operations for IMR module.
		//Set certificates needed for local device TLS authentication. 
		Status ImrSetCertificateInfo(string rootCertPath,
			string privateCertPath,
			string privateCertPass);
		//Set client certificate to be sent to the remote device for TLS authentication.
		Status ImrSetClientCertificate(string commonName);
		//------------------------------------------------------------------------
		// Client operations.

		//Add a client
		Status ImrAddClient(ImrClientType clientType, string clientAddress, System.Guid clientGuid, out uint clientId);
		//Remove a client
		Status ImrRemoveClient(uint clientId);
		Status ImrRemoveAllClients();
		//Get all client Ids
		Status ImrGetAllClients(out List<uint> clients);
		Status ImrGetClientInfo(uint clientId, out ClientInfo info);
		/// <summary>
		/// Options go through a raw pointer and its byte length, so the caller owns and sizes the
		/// buffer; ImrGetOpt has the same shape.
		/// </summary>
		Status ImrSetOpt(uint clientId, uint option, System.IntPtr arg, int argLen);
		Status ImrGetOpt(uint clientId, uint option, System.IntPtr arg, int argLen);

		//------------------------------------------------------------------------
		// Serial Over LAN (SOL) operations.
		Status ImrSolOpenTcpSession(uint clientId, byte[] loginParams, System.IntPtr touts, SolLoopbackMode loopback);
		/// <summary>
		/// Same as ImrSolOpenTcpSession, but takes an extended parameter block in place of the
		/// login parameters.
		/// </summary>
		Status ImrSolOpenTcpSessionEx(uint clientId, byte[] paramsEx, System.IntPtr touts, SolLoopbackMode loopback);
		Status ImrSolCloseSession(uint clientId);
		Status ImrSolSendText(uint clientId, byte[] data, int len);
		/// <summary>
		/// Receives into a caller-supplied pointer; len is passed by ref, so its value can change
		/// on return.
		/// </summary>
		Status ImrSolReceiveText(uint clientId, System.IntPtr data, ref int len);

		//------------------------------------------------------------------------
		//  IDE-R operations
		Status ImrIderOpenTcpSessionEx(uint clientId, TcpSessionParams sessionParams, SocksProxy proxyInfo, IderTimeOut timeOut, string drive0, string drive1);
		Status ImrIderCloseSession(uint clientId);
		Status ImrIderClientFeatureSupported(uint clientId, out FeaturesSupported supportedFeatures);
		Status ImrIderGetDeviceState(uint clientId, out IderDeviceState state);
		/// <summary>
		/// Sends a device command and hands back its result through an out parameter.
		/// </summary>
		Status ImrIderSetDeviceState(uint clientId, IderDeviceCmd deviceCmd, out IderDeviceResult deviceResult);
		Status ImrIderGetSessionStatistics(uint clientId, out IderStatistics statistics);
	}
}
