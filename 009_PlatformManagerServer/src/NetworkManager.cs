/*
 * Runs the TLS listener for admin consoles and broadcasts platform state to them. Connections
 * arrive on an IPv4 listener and an IPv6 listener that share one port. Each connection passes
 * per-IP connection-count and pre-auth rate checks, then a TLS handshake watched by an idle timer,
 * and only then is registered as an AdminConsole. Every access to the shared console list locks on
 * the list itself. A 30-second timer drops consoles that have been silent for 90 seconds. The Send
 * methods encode package keys, runtime states, output and events into protocol blocks for
 * authenticated consoles. Start is called before any connections are accepted, and Stop tears
 * everything down and clears the event history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeshServersCommon.code;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using PlatformManagerServer.code.Logging;

namespace PlatformManagerServer
{
    public class NetworkManager
    {
        /// <summary>
        /// Shared with DoSMitigationServices through the constructor, so the rate limiters and the
        /// audit logger use the same clock and log.
        /// </summary>
        private readonly ITimeProvider _timeProvider = new TimeProvider();
        private readonly IEmaAuditLogger _emaAuditLogger = new EmaPlatformManagerAuditLogger();
        public DoSMitigationServices DosMitigationServices { get; }
        
        /// <summary>
        /// Port as passed to the constructor. Port below starts equal to it and is overwritten with
        /// the port the IPv4 listener actually bound.
        /// </summary>
        private int sport;
        public int Port;
        private bool localonly;
        private X509Certificate2 certificate;
        private TcpListener listener;
        private TcpListener listener6;
        /// <summary>
        /// Every read or change of this list locks on the list itself. Shutdowns are started only
        /// after that lock is released.
        /// </summary>
        public List<AdminConsole> consoles = new List<AdminConsole>();
        /// <summary>
        /// Rolling history of at most 200 events. The oldest is dropped first.
        /// </summary>
        public List<ManagerEvent> events = new List<ManagerEvent>();
        /// <summary>
        /// Holds only Error-severity events, with the same 200-entry cap as events.
        /// </summary>
        public List<ManagerEvent> criticalevents = new List<ManagerEvent>();
        private PlatformControllerServer parent;
        public Timer KeepAliveTimer = null;

        /// <summary>
        /// Each value is written as a single byte when an event is sent to consoles.
        /// </summary>
        public enum EventSeverity : int
        {
            Information = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// Raised with null event args after a console is added to or removed from consoles.
        /// </summary>
        public event EventHandler OnConsolesChanged;
        public class ManagerEvent
        {
            public EventSeverity type;
            public DateTime time;
            public string message;
            public ManagerEvent(EventSeverity type, DateTime time, string message)
            {
                this.type = type;
                this.time = time;
                this.message = message;
            }
        }

        /// <summary>
        /// Only stores the settings. Sockets and timers are created later by Start. The DoS
        /// services receive the port truncated to ushort.
        /// </summary>
        public NetworkManager(PlatformControllerServer parent, int port, bool localonly, X509Certificate2 certificate)
        {
            this.parent = parent;
            this.sport = port;
            this.Port = port;
            this.localonly = localonly;
            this.certificate = certificate;
            DosMitigationServices = new DoSMitigationServices(_timeProvider, _emaAuditLogger, parent.PlatformManagerSettings,
                LogEventSource.PlatformManager, LogEventResourceName.PlatformManager, (ushort)Port);
        }

        /// <summary>
        /// Fires every 30 seconds. Consoles are first collected under the lock, then shut down
        /// outside it. The list is therefore not held while each console closes.
        /// </summary>
        private void OnKeepAliveTimer(object arg)
        {
            List<AdminConsole> tokill = new List<AdminConsole>();
            lock (consoles)
            {
                foreach (AdminConsole c in consoles)
                {
                    // A console is stale when its last command time plus 90 s lies in the past.
                    // Example: last command at 12:00:00, checked at 12:01:31, gives 12:01:30 minus
                    // now = -1 s, so it is shut down. With a 30 s tick, the drop happens 90–120 s
                    // after the last command.
                    if (c.LastReceivedCommand.AddSeconds(90).Subtract(DateTime.Now).TotalSeconds < 0)
                    {
                        tokill.Add(c);
                    }
                }
            }
            foreach (AdminConsole c in tokill)
            {
                // A session missing its endpoint or authenticated user is logged without those
                // details.
                if ((c.EndPoint == null) || (c.AuthUser == null))
                {
                    parent.Debug(EventSeverity.Warning, "Session timedout, disconnecting.");
                }
                else
                {
                    parent.Debug(EventSeverity.Warning, $"Session {c.EndPoint}/{c.AuthUser} timedout, disconnecting.");
                }

                c.Shutdown();
            }
        }

        /// <summary>
        /// Returns how many listeners failed to bind, from 0 to 2. The audit batching and both
        /// rate-limiter cleanup timers start even when no listener is created. When Port is 0, only
        /// timers start.
        /// </summary>
        public int Start()
        {
            int count = 0;
            _emaAuditLogger.StartBatchLoggingTimer();
            DosMitigationServices.RateLimitingPreAuthService.StartCleanupTimer();
            DosMitigationServices.RateLimitingPostAuthService.StartCleanupTimer();

            if (Port != 0)
            {
                if (listener == null)
                {
                    try
                    {
                        // When localonly is set, only loopback connections can reach the listener.
                        listener = new TcpListener((localonly) ? IPAddress.Loopback : IPAddress.Any, sport);
                        // Queues at most 20 pending connections.
                        listener.Start(20);
                        // Records the bound port, which can differ from sport if sport is 0.
                        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                        try
                        {
                            // A failure to arm the first accept is logged but not counted. The
                            // listener stays set, so a second Start will not retry it.
                            listener.BeginAcceptTcpClient(OnAcceptTcpClient, listener);
                        }
                        catch (Exception e)
                        {
                            parent.Debug(EventSeverity.Error, e.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        parent.Debug(EventSeverity.Error, e.ToString());
                        // Cleared so a later Start tries to bind again. The failure counts toward
                        // the return value.
                        listener = null;
                        count++;
                    }
                }                

                // Created only for a nonzero sport, so both listeners use the same fixed port.
                if ((listener6 == null) && (sport != 0))
                {
                    try
                    {
                        listener6 = new TcpListener((localonly) ? IPAddress.IPv6Loopback : IPAddress.IPv6Any, sport);
                        // IPv6 only, so it binds beside the IPv4 listener on the same port.
                        listener6.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                        listener6.Start(20);
                        try
                        {
                            listener6.BeginAcceptTcpClient(OnAcceptTcpClient, listener6);
                        }
                        catch (Exception e)
                        {
                            parent.Debug(EventSeverity.Error, e.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        parent.Debug(EventSeverity.Error, e.ToString());
                        listener6 = null;
                        count++;
                    }
                }                
            }    

            if (KeepAliveTimer == null)
            {
                // Created once. The first tick comes 30 s after Start, then one every 30 s.
                KeepAliveTimer = new Timer(OnKeepAliveTimer, null, 30000, 30000);
            }
            // Example: if IPv6 cannot bind but IPv4 does, the result is 1.
            return count;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Timers stop first, then both listeners, so no new client is accepted while DisconnectAll
        /// empties the list. The event history is cleared last.
        /// </summary>
        public void Stop()
        {
            _emaAuditLogger.StopBatchLoggingTimer();
            DosMitigationServices.RateLimitingPreAuthService.StopCleanupTimer();
            DosMitigationServices.RateLimitingPostAuthService.StopCleanupTimer();
            
            if (KeepAliveTimer != null)
            {
                KeepAliveTimer.Dispose();
                KeepAliveTimer = null;
            }
        
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }

            if (listener6 != null)
            {
                listener6.Stop();
                listener6 = null;
            }

            if (KeepAliveTimer != null)
            {
                KeepAliveTimer.Dispose();
                KeepAliveTimer = null;
            }

            DisconnectAll();
            events.Clear();
            criticalevents.Clear();
        }

        /// <summary>
        /// The list is copied and emptied under the lock, and the consoles are shut down outside
        /// it. A later Shutdown(AdminConsole) for these consoles then finds nothing to remove and
        /// raises no OnConsolesChanged.
        /// </summary>
        public void DisconnectAll()
        {            
            List<AdminConsole> clist = null;
            lock (consoles)
            {
                clist = new List<AdminConsole>(consoles);
                consoles.Clear();
            }

            foreach (AdminConsole c in clist)
            {
                c.Shutdown();
            }
        }

        /// <summary>
        /// Accept callback for both listeners, told apart by AsyncState. The next accept is armed
        /// before this client is handled, so new clients are accepted while this one is still in
        /// its handshake.
        /// </summary>
        private async void OnAcceptTcpClient(IAsyncResult asyncResult)
        {
            // Returns without re-arming, which ends the accept loop for this listener.
            if (parent.Closing)
            {
                return;
            }

            TcpClient client = null;
            TcpListener listensock = (TcpListener)asyncResult.AsyncState;

            try
            {
                // Errors are ignored here, for example when the listener has already been stopped.
                listensock.BeginAcceptTcpClient(OnAcceptTcpClient, listensock);
            }
            catch (Exception)
            {
            }

            try
            {
                client = listensock.EndAcceptTcpClient(asyncResult);
            }
            catch (ObjectDisposedException)
            {
                // A disposed listener ends this callback quietly. Other failures are logged and
                // leave client null, which returns below.
                return;
            }
            catch (SocketException ex)
            {
                parent.Debug(EventSeverity.Error, ex.ToString());
            }
            catch (Exception ex1)
            {
                parent.Debug(EventSeverity.Error, ex1.ToString());
            }

            if (client == null || parent.Closing)
            {
                return;
            }

            bool isTlsHandshakingFailed = false;
            AdminConsole c = null;
            try
            {
                // Without a certificate no connection is wrapped in TLS. The code falls through to
                // the error log at the end.
                if (certificate != null)
                {
                    // Only sockets from this instance's own two listeners get here.
                    if (listensock == listener || listensock == listener6)
                    {
                        string clientIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        
                        // The per-IP connection limit is checked first. A rejected client has its
                        // stream and socket closed before returning.
                        if (!DosMitigationServices.ConnectionCountCheckingService.IsConnectionAcceptedFromIp(clientIpAddress))
                        {
                            // If connection is rejected, free allocated resources.
                            client.GetStream().Close();
                            client.Close();
                            return;
                        }
                        
                        if (!DosMitigationServices.RateLimitingPreAuthService.IsPreAuthConnectionAcceptedFromIp(clientIpAddress))
                        {
                            // The pre-auth rate limit rejected the client after the count check
                            // had already admitted it. That count is handed back here so the
                            // per-IP total stays balanced.
                            DosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(clientIpAddress);
                            // If connection is rejected, free allocated resources.
                            client.GetStream().Close();
                            client.Close();
                            return;
                        }
                        
                        // Linger is off, so closing the socket does not block waiting to send
                        // queued data.
                        client.LingerState.Enabled = false;
                        // Passing false means closing the SslStream also closes the network
                        // stream. CheckClientCert acts as the certificate callback, and
                        // unencrypted sessions are refused.
                        SslStream stream = new SslStream(client.GetStream(), false, CheckClientCert, null,
                            EncryptionPolicy.RequireEncryption);
                        IIdleTimeoutChecker idleTimeoutChecker = null;
                        try
                        {
                            // The idle checker watches the handshake. A client that stalls has its
                            // connection torn down, which ends the await in the two exception
                            // branches below.
                            idleTimeoutChecker = DosMitigationServices.IdleTimeoutCheckingService.GetIdleCheckerForTargetConnection();
                            idleTimeoutChecker.StartChecking(clientIpAddress, stream, client);                           

                            // A client certificate is requested only when an allow-list of hashes
                            // exists. The revocation check is turned off.
                            await stream.AuthenticateAsServerAsync(certificate, parent.AllowedClientCertHash.Count > 0,
                                PlatformControllerServer.SupportedSslProtocol, false).ConfigureAwait(false);
                            // After the handshake, encryption and signing are required, and mutual
                            // authentication must match the allow-list. Example: hashes are
                            // configured but no client certificate was authenticated, so true !=
                            // false and the handshake is rejected.
                            if (!stream.IsEncrypted || !stream.IsSigned ||
                                ((parent.AllowedClientCertHash.Count > 0) != stream.IsMutuallyAuthenticated))
                            {
                                throw new AuthenticationException("The SSL stream does not meet security requirements.");
                            }

                            // The console joins the list only after TLS succeeds. It is started
                            // below, once the idle checker is gone.
                            c = new AdminConsole(parent, this, client, stream);
                            lock (consoles)
                            {
                                consoles.Add(c);
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // Marking the failure makes the finally block return this IP's
                            // connection slot.
                            isTlsHandshakingFailed = true;
                            // The idle timeout task has cancelled the idle connection and timed out.
                            // No need to log anything or close anything, just return.
                            return;
                        }
                        catch (IOException)
                        {
                            // Same as above: the timed-out connection gives back its connection
                            // count slot.
                            isTlsHandshakingFailed = true;
                            // The idle timeout task has cancelled the idle connection and timed out.
                            // No need to log anything or close anything, just return.
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged. Stream and client are closed in
                            // separate try blocks, so a failing close does not skip the other.
                            parent.Debug(EventSeverity.Error, ex.ToString());
                            try
                            {
                                stream.Close();
                            }
                            catch (Exception ex1)
                            {
                                parent.Debug(EventSeverity.Error, ex1.ToString());
                            }

                            try
                            {
                                client.Close();
                            }
                            catch (Exception ex2)
                            {
                                parent.Debug(EventSeverity.Error, ex2.ToString());
                            }

                            stream.Dispose();
                            isTlsHandshakingFailed = true;
                            return;
                        }
                        finally
                        {
                            // Cancel idle timeout task, it is no longer needed.
                            idleTimeoutChecker?.Dispose();
                            
                            // The count is decremented only for failed handshakes. A successful
                            // console keeps its slot.
                            if (isTlsHandshakingFailed)
                            {
                                DosMitigationServices.ConnectionCountCheckingService.DecrementConnectionCountForIp(clientIpAddress);
                            }
                        }

                        // Starts the console once it is registered, then notifies subscribers. The
                        // delegate is copied first so an unsubscribe between check and call cannot
                        // null it.
                        c?.Start();
                        EventHandler handler = OnConsolesChanged;
                        handler?.Invoke(this, null);
                        return;
                    }
                }

                parent.Debug(EventSeverity.Error, "Cannot create TCP client without certificate");
            }
            catch (Exception ex1)
            {
                parent.Debug(EventSeverity.Error, ex1.ToString());
            }
        }

        /// <summary>
        /// Acceptance depends only on the hash allow-list. An empty list accepts any certificate.
        /// Otherwise the thumbprint is lowercased on both sides and compared, so "AB12" matches
        /// "ab12".
        /// </summary>
        private bool CheckClientCert(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (parent.AllowedClientCertHash.Count == 0)
            {
                return true;
            }

            if (cert == null)
            {
                return false;
            }

            foreach (string h in parent.AllowedClientCertHash)
            {
                if (String.Compare((cert.GetCertHashString() ?? string.Empty).ToLower(), h.ToLower(), StringComparison.InvariantCulture) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the console and raises OnConsolesChanged only if it was still listed. A repeated
        /// call for the same console raises nothing.
        /// </summary>
        public void Shutdown(AdminConsole console)
        {
            bool changed = false;
            lock (consoles)
            {
                if (consoles.Contains(console))
                {
                    consoles.Remove(console);
                    changed = true;
                }
            }

            if (changed)
            {
                EventHandler handler = OnConsolesChanged;
                handler?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Payloads over 65000 bytes are dropped silently, while null data is passed through. The
        /// payload goes only to consoles with an authenticated user and AccessLevel of at least 10,
        /// and is sent while the list lock is held.
        /// </summary>
        public void SendCommand(AdminConsole.MProtocolBlocks type, byte[] data)
        {
            if (data != null && data.Length > 65000)
            {
                return;
            }

            lock (consoles)
            {
                foreach (AdminConsole c in consoles)
                {
                    if (c.AuthUser != null && c.AccessLevel >= 10)
                    {
                        c.SendCommand(type, data);
                    }
                }
            }
        }

        /// <summary>
        /// Same filter, size limit and lock as the overload above, with the length taken from len.
        /// Consoles reporting no connected client are also skipped.
        /// </summary>
        public void SendCommand(AdminConsole.MProtocolBlocks type, byte[] data, int off, int len)
        {
            if (len > 65000)
            {
                return;
            }

            lock (consoles)
            {
                foreach (AdminConsole c in consoles)
                {
                    if (c.AuthUser != null && c.AccessLevel >= 10 && c.IsClientConnected())
                    {
                        c.SendCommand(type, data, off, len);
                    }
                }
            }
        }

        /// <summary>
        /// Skipped until the package manager's first scan and when no console is connected. Keys
        /// are copied under the packages lock and joined with CR. Example: "a" and "b" become
        /// "a\rb". A result over 65000 bytes is dropped by SendCommand.
        /// </summary>
        public void SendStorageKeys()
        {
            if (!parent.PackageManager.PerformedFirstScan)
            {
                return;
            }

            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            List<string> _keys = new List<string>();
            lock (parent.PackageManager.ServicePackages)
            {
                foreach (string kk in parent.PackageManager.ServicePackages.Keys)
                {
                    _keys.Add(kk);
                }
            }

            string[] kkey = _keys.ToArray();
            string kstr = string.Join("\r", kkey);

            SendCommand(AdminConsole.MProtocolBlocks.STORAGEKEYS, Encoding.UTF8.GetBytes(kstr));
        }

        /// <summary>
        /// Hands the package to each authorised console's own SendStorageKey, all while the list
        /// lock is held.
        /// </summary>
        public void SendStorageKey(ServicePackage pck)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
                foreach (AdminConsole c in consoles)
                {
                    if (c.AuthUser != null && c.AccessLevel >= 10)
                    {
                        c.SendStorageKey(pck);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors SendStorageKeys for runtime packages, waiting for the runtime manager's first
        /// scan and sending RUNTIMEKEYS.
        /// </summary>
        public void SendRuntimeKeys()
        {
            if (!parent.RuntimeManager.PerformedFirstScan)
            {
                return;
            }

            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            List<string> _keys = new List<string>();
            lock (parent.RuntimeManager.RuntimePackages)
            {
                foreach (string kk in parent.RuntimeManager.RuntimePackages.Keys)
                {
                    _keys.Add(kk);
                }
            }

            string[] kkey = _keys.ToArray();
            string kstr = string.Join("\r", kkey);

            SendCommand(AdminConsole.MProtocolBlocks.RUNTIMEKEYS, Encoding.UTF8.GetBytes(kstr));
        }

        /// <summary>
        /// Hands the runtime to each authorised console's own SendRuntimeKey while the list lock is
        /// held.
        /// </summary>
        public void SendRuntimeKey(ServiceRuntime pck)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
                foreach (AdminConsole c in consoles)
                {
                    if (c.AuthUser != null && c.AccessLevel >= 10)
                    {
                        c.SendRuntimeKey(pck);
                    }
                }
            }
        }

        /// <summary>
        /// Sends site names from SiteManager as one CR-separated SITEKEYS block. Nothing is sent if
        /// no SiteManager exists or no console is connected.
        /// </summary>
        public void SendSiteKeys()
        {
            if (parent.SiteManager == null)
            {
                return;
            }

            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            string[] kkey = parent.SiteManager.GetSiteNames();
            string kstr = string.Join("\r", kkey);

            SendCommand(AdminConsole.MProtocolBlocks.SITEKEYS, Encoding.UTF8.GetBytes(kstr));
        }

        /// <summary>
        /// Each runtime becomes one CR-terminated line: the state as an integer, the name, and the
        /// account if present. Example: state 2, name "web", account "svc" gives "2;web;svc\r". The
        /// array itself is locked while the lines are read.
        /// </summary>
        public void SendStateChange(ServiceRuntime[] runtimes)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            string str = "";

            // Inform console of state change
            lock (runtimes)
            {
                foreach (ServiceRuntime c in runtimes)
                {
                    if (c.account == null)
                    {
                        str += ((int)c.state) + ";" + c.name + "\r";
                    }
                    else
                    {
                        str += ((int)c.state) + ";" + c.name + ";" + c.account + "\r";
                    }
                }
            }

            SendCommand(AdminConsole.MProtocolBlocks.NEWSTATE, Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Frames output as a 2-byte big-endian name length, the UTF-8 name bytes, then
        /// data[off..off+len]. Example: name "db" starts with 00 02. GetBuffer may be longer than
        /// what was written, so Length bounds the send. The writer goes back to the pool
        /// afterwards.
        /// </summary>
        public void SendStdOut(ServiceRuntime runtimes, byte[] data, int off, int len)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            byte[] stid = Encoding.UTF8.GetBytes(runtimes.name);
            BinaryWriter writer = Utils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)stid.Length));
            writer.Write(stid, 0, stid.Length);
            writer.Write(data, off, len);

            // Send the console output to all.
            SendCommand(AdminConsole.MProtocolBlocks.CONSOLE, ((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)((MemoryStream)writer.BaseStream).Length);
            Utils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Same framing as SendStdOut, sent as a MANAGE block instead of CONSOLE.
        /// </summary>
        public void SendManagementData(ServiceRuntime runtimes, byte[] data, int off, int len)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            byte[] stid = Encoding.UTF8.GetBytes(runtimes.name);
            BinaryWriter writer = Utils.GetBinaryWriter();
            writer.Write(IPAddress.HostToNetworkOrder((short)stid.Length));
            writer.Write(stid, 0, stid.Length);
            writer.Write(data, off, len);

            SendCommand(AdminConsole.MProtocolBlocks.MANAGE, ((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)((MemoryStream)writer.BaseStream).Length);
            Utils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Every event is stored in the 200-entry history and broadcast. Example: adding the 201st
        /// event removes the oldest one. Errors are also stored in criticalevents and sent again as
        /// a CRITICALEVENT block.
        /// </summary>
        public void SendEvent(EventSeverity type, DateTime time, string message)
        {
            ManagerEvent mevent = new ManagerEvent(type, time, message);
            lock (events)
            {
                events.Add(mevent);
                while (events.Count > 200)
                {
                    events.RemoveAt(0);
                }
            }

            SendEventEx(mevent);

            if (type == EventSeverity.Error)
            {
                lock (criticalevents)
                {
                    criticalevents.Add(mevent);
                    while (criticalevents.Count > 200)
                    {
                        criticalevents.RemoveAt(0);
                    }
                }

                SendCriticalEventEx(mevent);
            }
        }

        /// <summary>
        /// Record layout: one severity byte, the time's Ticks as an 8-byte integer, then the
        /// message as a BinaryWriter length-prefixed UTF-8 string. Nothing is encoded when no
        /// console is connected.
        /// </summary>
        private void SendEventEx(ManagerEvent e)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            BinaryWriter writer = Utils.GetBinaryWriter();
            writer.Write((byte)e.type);
            writer.Write(e.time.Ticks);
            writer.Write(e.message);
            SendCommand(AdminConsole.MProtocolBlocks.EVENT, ((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)((MemoryStream)writer.BaseStream).Length);
            Utils.RecycleBinaryWriter(writer);
        }

        /// <summary>
        /// Same record layout as SendEventEx, sent as a CRITICALEVENT block.
        /// </summary>
        private void SendCriticalEventEx(ManagerEvent e)
        {
            lock (consoles)
            {
                if (consoles.Count == 0)
                {
                    return;
                }
            }

            BinaryWriter writer = Utils.GetBinaryWriter();
            writer.Write((byte)e.type);
            writer.Write(e.time.Ticks);
            writer.Write(e.message);
            SendCommand(AdminConsole.MProtocolBlocks.CRITICALEVENT, ((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)((MemoryStream)writer.BaseStream).Length);
            Utils.RecycleBinaryWriter(writer);
        }
    }
}
