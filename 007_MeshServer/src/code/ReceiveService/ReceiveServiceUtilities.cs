/*
 * Helpers shared by both receive services. One is the TLS client-certificate callback logic, which
 * filters chain status and records a copy of an accepted chain under its certificate hash. Another
 * checks after the handshake that the stream is encrypted, signed and mutually authenticated, and
 * the last decrements the per-IP count and closes stream and client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MeshServersCommon;
using MeshServersCommon.code.DoSMitigation;
using static MeshServersCommon.SoftwareManager;

namespace MeshServer.code.ReceiveService;

public static class ReceiveServiceUtilities
{
    public static bool IsClientCertChainValid(Hashtable certTable, X509Certificate cert, X509Chain chain)
    {
        try
        {
            // Missing inputs accept the certificate without recording a chain, so the later table
            // lookup finds nothing and the services reject or drop the connection there.
            if (chain == null || certTable == null || chain.ChainElements == null) return true;
            var validChain = true;
            // Every status is checked; a single unacceptable flag fails the whole chain.
            foreach (var status in chain.ChainStatus)
            {
                if (!IsChainStatusValid(status)) validChain = false;
            }
            if (!validChain)
            {
                LogInfoForClientCertChain(chain);
                return false;
            }

            var chainArray = new List<X509Certificate2>();
            foreach (var element in chain.ChainElements)
            {
                chainArray.Add(new X509Certificate2(element.Certificate.RawData)); // a copy outlives the check
            }

            // Overwrites any earlier entry for the same hash, so a reconnect with the same
            // certificate replaces its stored chain.
            certTable[cert.GetCertHashString() ?? string.Empty] = chainArray.ToArray();
            return true;
        }
        catch (Exception exception)
        {
            MeshLogger.Trace($"IsClientCertChainValid failed with exception {exception}",
                EventSeverity.Error);
            // Any exception rejects the certificate.
            return false;
        }
    }

    public static bool IsTlsHandshakingStatusValid(SslStream stream)
    {
        if (stream == null) return false;
        return stream.IsEncrypted && stream.IsSigned && stream.IsMutuallyAuthenticated;
    }

    public static void CloseConnection(DoSMitigationServices doSMitigationServices, TcpClient client,
        SslStream stream, string clientIp)
    {
        try
        {
            // Each call uses ?. so a null service, stream or client is skipped.
            doSMitigationServices?.ConnectionCountCheckingService.DecrementConnectionCountForIp(clientIp);
            stream?.Close();
            client?.Close();
        }
        catch(Exception ex)
        {
            MeshLogger.Trace($"Unexpected exception: {ex}", EventSeverity.Error);
        }
    }

    private static bool IsChainStatusValid(X509ChainStatus status)
    {
        // Casting to int means a status matches only when it is zero or exactly one of the listed
        // flags. A combined value such as NotTimeValid|UntrustedRoot matches no case and returns
        // false.
        switch ((int) status.Status)
        {
            case 0:
            case (int) X509ChainStatusFlags.NotTimeValid:
            case (int) X509ChainStatusFlags.PartialChain:
            case (int) X509ChainStatusFlags.UntrustedRoot:
                return true;
        }

        return false;
    }

    private static void LogInfoForClientCertChain(X509Chain chain)
    {
        var infoBuilder = new StringBuilder();
        var result = string.Empty;
        // Counted before the loop so the log line reports how many statuses the chain had.
        var statusCount = chain.ChainStatus.Length;
        foreach (var status in chain.ChainStatus)
        {
            if (result.Length != 0) infoBuilder.Append(", ");
            infoBuilder.Append(status.Status.ToString());
        }

        result = infoBuilder.ToString();
        // An empty status list is logged as "None".
        if (result.Length == 0) result = "None";
        MeshLogger.Trace(
            $"Message:Rejected TLS {chain.ChainElements.Count} cert(s), {statusCount} status: {result}.",
            EventSeverity.Warning);
    }
}
