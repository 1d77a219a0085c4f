/*
 * Polls an Intel AMT device's web page to learn its power state. It reaches the device either over
 * a mutually authenticated TLS link to the local admin port, preceded by a routing cookie, or
 * straight to the device's address when the link is reverse CIRA. A one-shot timer drives each
 * cycle: attemptTimer_Elapsed runs PerformDataFetch, then rearms itself with a long, short or
 * disabled interval. PerformDataFetch loads guest credentials from the node block, opens a
 * connection if none is held and sends a GET for /index.htm, plain at first and digest-authorized
 * once a 401 challenge is stored. It then frames the reply by length, chunking or close and passes
 * it to ProcessWebResponse, which records the power state or the challenge, closes the connection
 * and may refetch at once or disable the timer. The timer interval, which doubles as the on/off
 * flag, and PoolingBoost are shared with callers and guarded by pollingCycleLock.
 */
#pragma warning disable IDE1006

using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.PitMMitigation;
using static MeshServersCommon.SoftwareManager;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace MeshServer
{
    /// <summary>
    /// One instance serves one MeshAmt. Control passes between the timer callback and the async
    /// fetch, so one fetch can still be reading while the next tick is scheduled. IsRequesting
    /// keeps a second fetch from starting in that window.
    /// </summary>
    public class MeshAmtDataFetcher : IDisposable
    {
        /// <summary>
        /// 60000 * 4 + 40000 = 280000 ms, or 4 minutes 40 seconds. This is the normal gap between
        /// polls when no boost is active.
        /// </summary>
        public const int LongPollingCycle = (60000 * 4) + (40000 * 1);
        /// <summary>
        /// 10 seconds, used between polls while a boost requested through BoostStatePollingRate is
        /// less than 120 seconds old.
        /// </summary>
        public const int ShortPollingCycle = (10000 * 1);
        /// <summary>
        /// 2 seconds, the delay before the first fetch after construction, after Start revives a
        /// stopped fetcher, or when a new boost begins.
        /// </summary>
        public const int StartPollingCycle = (2000 * 1);
        /// <summary>
        /// int.MaxValue is never used as a real delay. Its presence in attemptTimer.Interval marks
        /// the fetcher as stopped, and the constructor, Start, StopTimer and the elapsed handler
        /// all read it under pollingCycleLock.
        /// </summary>
        public const int DisabledPollingCycle = int.MaxValue;
        /// <summary>
        /// Selected when tls is true. It is used for the direct connection, the routing cookie's
        /// port and the Host header.
        /// </summary>
        private const int TlsPort = 16993;
        /// <summary>
        /// Selected when tls is false, for the same three uses as the TLS port.
        /// </summary>
        private const int NonTlsPort = 16992;
        public MeshAmt amt = null;
        /// <summary>
        /// Set at the start of PerformDataFetch and cleared only by Finished. Every exit path of a
        /// fetch therefore has to reach Finished, directly or through Stop, or later fetches are
        /// skipped.
        /// </summary>
        public bool IsRequesting = false;
        public TcpClient client = null;
        Stream stream = null;
        /// <summary>
        /// Counts 401 replies that carried a complete digest challenge. A 200 reply or
        /// NodeBlockChanged resets it to 0, a count of 1 triggers an immediate refetch, and a count
        /// of 4 disables the timer.
        /// </summary>
        int refetch = 0;
        int swarmAdminPort = 0;
        /// <summary>
        /// Realm, nonce and qop from the last WWW-Authenticate header. A request carries an
        /// Authorization header only when all three are non-null.
        /// </summary>
        string arealm = null;
        string anonce = null;
        string aqop = null;
        string opaque = null;
        /// <summary>
        /// Set by NodeBlockChanged so the next fetch reloads the node block and its guest
        /// credentials even though computername is already known.
        /// </summary>
        bool NodeInfoChanged = false;
        /// <summary>
        /// A null value means the node block has not been decoded yet. Once set, it supplies the
        /// cookie hostname, the Host header and the TLS target name.
        /// </summary>
        string computername = null;
        bool tls = false;
        /// <summary>
        /// The framed routing cookie, kept across cycles and rebuilt once it is more than 30
        /// minutes old according to cookiecreation.
        /// </summary>
        byte[] cookiebuf = null;
        /// <summary>
        /// Non-null only for reverse CIRA links. It makes PerformDataFetch connect straight to the
        /// device instead of going through the local admin port.
        /// </summary>
        IPAddress directAddr = null;
        /// <summary>
        /// Digest nonce count. Only getnc changes it, incrementing it once per authorized request,
        /// so the count keeps rising across fetches.
        /// </summary>
        int getnc_nc = 0;
        readonly object pollingCycleLock = new object();
        /// <summary>
        /// Runs one-shot (AutoReset false). Each tick must rearm it, which lets the interval be
        /// chosen per cycle.
        /// </summary>
        public Timer attemptTimer = new Timer();
        /// <summary>
        /// Time of the most recent boost request. DateTime.MinValue means no boost is active, and
        /// the elapsed handler clears a boost once it is older than 120 seconds.
        /// </summary>
        DateTime PoolingBoost = DateTime.MinValue;
        /// <summary>
        /// The last successfully parsed link power state. It stays -1 until the first good page, so
        /// the first result always counts as a change.
        /// </summary>
        int PreviousState = -1;
        /// <summary>
        /// The guest user name and password copied from the node block, used to compute the digest
        /// response.
        /// </summary>
        NetworkCredential credentials = new NetworkCredential();
        DateTime cookiecreation = DateTime.MinValue;
        private readonly IGeneralDbUtils _generalDbUtils = new GeneralDbUtils(new DBCoreWrapper());

        /// <summary>
        /// Fetch data from a Intel AMT manager interface.
        /// </summary>
        public MeshAmtDataFetcher(MeshAmt amt)
        {
            // With a null amt the fetcher stays inert: no timer is started and amt remains null,
            // so any later Start just calls Stop.
            if (amt == null) { return; }
            var centralServer = CentralServer.Server;
            // Returning here leaves swarmAdminPort at 0 and amt unset. Later Start or
            // PerformDataFetch calls then see the fetcher as unusable and stop it.
            if ((centralServer == null || centralServer.AdminPort == 0) || amt == null || amt.NodeId == null) return;
            swarmAdminPort = centralServer.AdminPort;
            this.amt = amt;
            // Reverse CIRA links poll the device at the address it connected from, skipping the
            // cookie and admin-port steps.
            if (amt.ReverseCira) { directAddr = amt.endpoint.Address; }
            // The first tick fires after StartPollingCycle (2 s) and rearms itself from then on.
            lock (pollingCycleLock)
            {
                attemptTimer.AutoReset = false;
                attemptTimer.Elapsed += attemptTimer_Elapsed;
                attemptTimer.Interval = StartPollingCycle;
                attemptTimer.Start();
            }
        }

        /// <summary>
        /// Runs one poll, then picks the next interval. The second try block runs even if the fetch
        /// threw, so a failing poll does not end the polling schedule.
        /// </summary>
        private void attemptTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stop may have run between scheduling and firing. The disabled sentinel makes
                // this tick do nothing and schedule nothing.
                lock (pollingCycleLock) { if (attemptTimer.Interval == DisabledPollingCycle) return; }
                // PerformDataFetch is async void, so it returns at its first await and exceptions
                // after that point never reach this catch. The rearm below can therefore happen
                // while the request is still in flight.
                PerformDataFetch();
            }
            catch (Exception ex)
            {
                string errMessage = "Error:Error performing DataFetch. ";
                CentralServer.Server?.Debug(EventSeverity.Error, errMessage, ex);
            }
            try
            {
                lock (pollingCycleLock)
                {
                    // A Stop issued during the fetch must not be undone by rearming here.
                    if (attemptTimer.Interval == DisabledPollingCycle) return;
                    // Example: a boost set 30 s ago gives the 10 s short cycle, while one set 130
                    // s ago is cleared and the long 280 s cycle resumes.
                    if (PoolingBoost == DateTime.MinValue)
                    {
                        attemptTimer.Interval = LongPollingCycle;
                    }
                    else if (DateTime.Now.Subtract(PoolingBoost).TotalSeconds > 120)
                    {
                        PoolingBoost = DateTime.MinValue;
                        attemptTimer.Interval = LongPollingCycle;
                    }
                    else
                    {
                        attemptTimer.Interval = ShortPollingCycle;
                    }
                    attemptTimer.AutoReset = false;
                    attemptTimer.Start();
                }
            }
            catch (Exception ex)
            {
                string errMessage = "Error:Error starting the next timer tick. ";
                CentralServer.Server?.Debug(EventSeverity.Error, errMessage, ex);
            }
        }

        /// <summary>
        /// Called when a node block has changed. This indicates that the username and password used may have changed.
        /// </summary>
        public void NodeBlockChanged()
        {
            // Zeroing refetch lets the new credentials get a full set of attempts before the timer
            // gives up.
            refetch = 0;
            NodeInfoChanged = true;
            // Start only revives a stopped timer. A running schedule keeps its next tick, and that
            // tick reloads the node block.
            Start();
        }

        /// <summary>
        /// Start fetching data.
        /// </summary>
        public void Start()
        {
            var centralServer = CentralServer.Server;
            // Any of these conditions makes polling impossible, so the fetcher is put into the
            // stopped state instead of being left half-running.
            if ((centralServer == null || swarmAdminPort == 0) || amt == null || amt.NodeId == null)
            {
                Stop();
                return;
            }
            lock (pollingCycleLock)
            {
                // Restarting only from the disabled state avoids resetting a countdown that is
                // already running.
                if (attemptTimer.Interval == DisabledPollingCycle)
                {
                    attemptTimer.Interval = StartPollingCycle;
                    attemptTimer.AutoReset = false;
                    attemptTimer.Start();
                }
            }
        }

        /// <summary>
        /// Stop the timer
        /// </summary>
        public void Stop()
        {
            // The timer is disabled first so no new tick starts a fetch while the connection is
            // being closed.
            StopTimer();
            Finished(true);
        }

        /// <summary>
        /// Stopping the timer and writing the sentinel happen together under the lock, so the
        /// elapsed handler and Start never see a stopped timer without the disabled mark.
        /// </summary>
        private void StopTimer()
        {
            lock (pollingCycleLock)
            {
                attemptTimer.Stop();
                attemptTimer.Interval = DisabledPollingCycle;
            }
        }

        /// <summary>
        /// Close the AMT connection and stop timing. This object will be disposed soon.
        /// </summary>
        public void Dispose()
        {
            // The handler is detached first, so a tick that fires after this point does not call
            // into the fetcher.
            attemptTimer.Elapsed -= attemptTimer_Elapsed;
            Stop();
            if (attemptTimer != null) attemptTimer.Dispose();
        }

        /// <summary>
        /// Close out the Intel AMT connection
        /// </summary>
        /// <param name="close">True if the connection should be closed.</param>
        public void Finished(bool close)
        {
            // With close false only IsRequesting is cleared. With close true, errors from closing
            // are ignored and the fields are nulled, so the next fetch builds a new connection.
            if (close)
            {
                try { stream?.Close(); stream?.Dispose(); } catch (Exception) { }
                stream = null;
                try { client?.Close(); } catch (Exception) { }
                client = null;
            }
            IsRequesting = false;
        }

        /// <summary>
        /// Presents the central server's certificate as the client certificate on the direct TLS
        /// connection to the device.
        /// </summary>
        private X509Certificate LocalCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            var centralServer = CentralServer.Server;
            if (centralServer == null) return null;
            return centralServer.certificate;
        }

        /// <summary>
        /// Judges the device certificate only by its status against the root certificate and the
        /// CRL; the chain and sslPolicyErrors arguments are not consulted.
        /// </summary>
        private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var centralServer = CentralServer.Server;
            if ((centralServer == null) || (certificate == null)) return false;

            // The device's certificate must be issued by the root certificate and not be revoked; a
            // remote certificate never carries its private key.
            var verificationResult = new CertificateOperations(null, null).GetCertificateStatusWithCRL(new X509Certificate2(certificate), CentralServer.rootCertificate, centralServer.CRL);
            // NoCRL is accepted too, so a missing revocation list does not stop the poll.
            return (verificationResult.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError) ||
                (verificationResult.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL) ||
                (verificationResult.code == CertificateOperations.ValidationStatus.EnumCertificateStatus.NoPrivateKey);
        }

        /// <summary>
        /// Supplies the mTLS certificate for the loopback link to the admin port.
        /// </summary>
        private X509Certificate LocalCertificateSelectionForSwarm(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            var centralServer = CentralServer.Server;
            if (centralServer == null) return null;
            return centralServer.mtlsCertificate;
        }

        /// <summary>
        /// Validates the admin port's certificate against the root and CRL. NoPrivateKey is not
        /// accepted here, and any rejection is logged with the validation message.
        /// </summary>
        private bool RemoteCertificateValidationForSwarm(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var centralServer = CentralServer.Server;
            if (centralServer == null) return false;
            if (certificate == null) { centralServer.Debug(EventSeverity.Error, "The remote TLS server certificate is not avaiable.", null); return false; }

            var cert2 = new X509Certificate2(certificate);
            var verificationResult = new CertificateOperations(null, null).GetCertificateStatusWithCRL(cert2, CentralServer.rootCertificate, centralServer.CRL);

            if ((verificationResult.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError) && (verificationResult.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL))
            {
                centralServer.Debug(EventSeverity.Error, "Error: " + verificationResult.message, null);
                return false;
            }
            return true;
        }

       
        /// <summary>
        /// The unauthenticated request is cached because it depends only on computername and the
        /// port. It is cleared whenever the node block is reloaded.
        /// </summary>
        private byte[] genericRequest = null;

        /// <summary>
        /// Start Intel AMT data fetch cycle.
        /// https://software.intel.com/sites/manageability/AMT_Implementation_and_Reference_Guide/default.htm?turl=WordDocuments%2Fexaminingthesampleseamlessssopage.htm#mozTocId932137
        /// </summary>
        public async void PerformDataFetch()
        {
            // A fetch already in flight, for example from a refetch or an overlapping tick, makes
            // this call a no-op.
            if (IsRequesting) return;
            // Stop here also clears IsRequesting through Finished, which is why it runs before the
            // flag is set.
            if (CentralServer.Server == null || swarmAdminPort == 0 || amt == null || amt.NodeId == null) { Stop(); return; }
            IsRequesting = true;
            SslStream sslStream = null;

            int r;
            byte[] buf;
            try
            {
                /// Decode the node record so we can figure out the Intel AMT username and password.
                if (computername == null || NodeInfoChanged)
                {
                    // Fetch the node from the database.
                    byte[] nodebin = CentralServer.Server.database.GetNodeBlock(amt.NodeId);
                    // With no node block there is nothing to authenticate with, so polling is
                    // disabled.
                    if (nodebin == null) { Stop(); return; }

                    // Decode the node record so we can get the Intel ME username and password.
                    NodeInfoBlock node = NodeInfoBlock.Unserialize(nodebin);
                    // The device will not respond yet. Only the connection is closed and the timer
                    // keeps running, so a later cycle tries again, possibly after provisioning.
                    if ((node == null) || (node.MeInfo == null) || (node.MeInfo.ProvisioningState != IntelAmtProvisioningState.Post)) { Finished(true); return; } // Node won't respond at this point, stop here.
                    // Missing guest credentials or computer info disable polling until
                    // NodeBlockChanged revives it.
                    if ((node.ComputerInfo == null) || (node.MeInfo.GuestUser == null) || (node.MeInfo.GuestPassword == null)) { Stop(); return; }

                    // Store common information so we don't have to decode the possibly large InfoBlock every time we handle a request.
                    computername = node.ComputerInfo.Name;
                    // Cleared because the cached request embeds the host name, which may have
                    // changed with the reloaded node block.
                    genericRequest = null;
                    credentials.UserName = node.MeInfo.GuestUser;
                    credentials.Password = node.MeInfo.GuestPassword;
                    NodeInfoChanged = false;
                }

                // If this is a reverse CIRA connection, we use the reverse address and skip the setup steps, go right to Http.
                if (directAddr == null)
                {
                    /// Create the routing cookie. Save it so we can re-use this cookie. No need to regenerate every cycle.
                    if (cookiebuf != null)
                    {
                        // Limits cookie reuse to 30 minutes. An older cookie is dropped and
                        // rebuilt below.
                        TimeSpan t = DateTime.Now.Subtract(cookiecreation);
                        if (t.TotalMinutes > 30) { cookiebuf = null; }
                    }

                    if (cookiebuf == null)
                    {
                        RoutingCookie cookie = new RoutingCookie();
                        cookie.version = 1;
                        cookie.nodeid = amt.NodeId;
                        cookie.oob = true;
                        cookie.tls = tls;
                        cookie.username = "*AmtFetcher";
                        // The cookie names the device port that the admin server should route this
                        // link to.
                        cookie.port = (ushort)(tls ? TlsPort : NonTlsPort);
                        cookie.hostname = computername;
                        // The cookie is encoded as a string with the server's routing key, then
                        // sent as UTF-8 bytes.
                        byte[] cookieBuf = Encoding.UTF8.GetBytes(RoutingCookie.EncodeRoutingCookie(CentralServer.Server.ServerSettings.RoutingKey, cookie));
                        MemoryStream cs = MeshUtils.GetMemoryStream();
                        // Write the header
                        cs.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)1012)), 0, 2);
                        // The frame holds two big-endian 16-bit fields, a fixed type value and a
                        // total length that counts the 4 header bytes. Example: a 100-byte cookie
                        // gives a length field of 104.
                        cs.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(4 + cookieBuf.Length))), 0, 2);
                        cs.Write(cookieBuf, 0, cookieBuf.Length);
                        cookiebuf = cs.ToArray();
                        MeshUtils.RecycleMemoryStream(cs);
                        cookiecreation = DateTime.Now;
                    }

                    /// Create the local Swarm connection
                    if ((client == null) || (stream == null))
                    {
                        try
                        {
                            client = new TcpClient();
                            // The admin port listens on the loopback address, so this link stays
                            // on the local machine.
                            var connectTask = client.ConnectAsync(IPAddress.Loopback, swarmAdminPort);
                            await connectTask;

                            // If the connection fails, cancel attempt.
                            if (client == null) { Stop(); return; }

                            // Setup the TLS client
                            sslStream = new SslStream(client.GetStream(), false, RemoteCertificateValidationForSwarm, LocalCertificateSelectionForSwarm);
                            X509CertificateCollection certs = null;
                            if (CentralServer.Server != null && CentralServer.Server.mtlsCertificate != null) {
                                certs = new X509Certificate2Collection();
                                certs.Add(CentralServer.Server.mtlsCertificate);
                            }
                            // The empty target host and the false revocation flag leave server
                            // checking to RemoteCertificateValidationForSwarm.
                            var authTask = sslStream.AuthenticateAsClientAsync(string.Empty, certs, MeshUtils.GetSupportedSslProtocolType(true), false);
                            await authTask;

                            // A link that is not encrypted, signed and mutually authenticated is
                            // rejected by throwing into the catch below, which disposes it and
                            // stops polling.
                            if (!((sslStream.IsEncrypted) && (sslStream.IsSigned) && (sslStream.IsMutuallyAuthenticated))) { throw new Exception("The SSL stream does not meet security requirements."); }
                            stream = sslStream;
                        }
                        catch (Exception ex)
                        {
                            string errMessage = "Error:Error while creating a connection to swarm server admin port.";
                            CentralServer.Server?.Debug(EventSeverity.Error, errMessage, ex);
                            sslStream?.Close();
                            sslStream?.Dispose();
                            Stop();
                            return;
                        }

                        /// Send out the routing cookie
                        stream.Write(cookiebuf, 0, cookiebuf.Length);
                    }
                }
                else if ((client == null) || (stream == null))
                {
                    /// Create the direct CIRA connection to the remote Intel AMT device.
                    try
                    {
                        // Reverse CIRA path: a new TCP connection to the device's own address on
                        // the TLS or plain port.
                        client = new TcpClient();
                        var connectTask = client.ConnectAsync(directAddr, tls ? TlsPort : NonTlsPort);
                        await connectTask;

                        // If the connection fails, cancel attempt.
                        if (client == null) { Stop(); return; }

                        if (tls)
                        {
                            // Setup the TLS client
                            sslStream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback), new LocalCertificateSelectionCallback(LocalCertificateSelectionCallback));
                            // Authenticates synchronously with computername as the expected server
                            // name.
                            sslStream.AuthenticateAsClient(computername, null, MeshUtils.GetSupportedSslProtocolType(false), false);

                            if (!((sslStream.IsEncrypted) && (sslStream.IsSigned) && (sslStream.IsMutuallyAuthenticated))) { throw new Exception("The SSL stream does not meet security requirements."); }
                            stream = sslStream;
                        }
                        else
                        {
                            // Without TLS the raw network stream is used, so the request travels
                            // in clear text.
                            stream = client.GetStream();
                        }
                    }
                    catch (Exception ex)
                    {
                        string errMessage = "Error:Error creating a direct AMT connection to " + directAddr.ToString() + ".";
                        CentralServer.Server?.Debug(EventSeverity.Error, errMessage, ex);
                        sslStream?.Close();
                        sslStream?.Dispose();
                        Stop();
                        // A failed direct connection also shuts down the AMT link itself, in
                        // addition to stopping the poll.
                        amt?.Shutdown(MeshTcpTunnelStream.TcpDisconnectCodes.DirectConnectFail, false);
                        return;
                    }
                }

                // Until a 401 reply has supplied realm, nonce and qop, only the plain request can
                // be sent.
                if ((arealm == null) || (anonce == null) || (aqop == null))
                {
                    /// No authentication yet, specify the host name. This is important for Intel AMT
                    if (genericRequest == null) genericRequest = Encoding.UTF8.GetBytes(string.Format("GET /index.htm HTTP/1.1\r\nAccept: text/html\r\nHost: {0}:{1}\r\nContent-Length: 0\r\n\r\n", computername, tls ? TlsPort : NonTlsPort));
                    buf = genericRequest;
                }
                else
                {
                    // We have authenticaion parameters, use it to setup a HTTP auth digest.
                    string cnonce = getcnonce(10);
                    // Eight hex digits with a fresh increment each time. Example: the third
                    // authorized request sends "00000003".
                    string nc = getnc(8, true);
                    // When the offered qop list contains auth-int, that value is used; otherwise
                    // it is kept as is. For example, "auth,auth-int" becomes "auth-int" and "auth"
                    // stays "auth".
                    aqop = aqop.Split(',').Any(q => q.Trim() == "auth-int") ? "auth-int" : aqop; // This is a bug fix for Silvermont!
                    // MD5 digest over the user, realm, password, nonce, count, client nonce, qop,
                    // method and URI. The same values appear in the header built below.
                    var digestComputer = new DigestComputer(new DigestHasherMD5());
                    var digestAccessAuthData = new DigestAccessAuthData();
                    digestAccessAuthData.Username = credentials.UserName;
                    digestAccessAuthData.Realm = arealm;
                    digestAccessAuthData.Password = credentials.Password;
                    digestAccessAuthData.Nonce = anonce;
                    digestAccessAuthData.NonceCount = nc;
                    digestAccessAuthData.ClientNonce = cnonce;
                    digestAccessAuthData.Qop = aqop;
                    digestAccessAuthData.Method = "GET";
                    digestAccessAuthData.Uri = "/index.htm";
                    var digest = digestComputer.ComputeDigest(digestAccessAuthData);
                    var req = MeshUtils.GetStringBuilder();
                    req.Append("GET /index.htm HTTP/1.1\r\n");
                    // The header fields must match the inputs to the digest exactly, or the device
                    // rejects the response.
                    req.Append("Authorization: Digest username=\"" + credentials.UserName + "\",realm=\"" + arealm + "\",nonce=\"" + anonce + "\",");
                    req.Append("uri=\"/index.htm\",qop=\"" + aqop + "\",nc=\"" + nc + "\",cnonce=\"" + cnonce + "\",response=\"" + digest + "\"");
                    // Opaque is echoed back only when the challenge carried one.
                    if (opaque != null) { req.Append(",opaque=\"" + opaque + "\""); }
                    req.Append("\r\n");
                    req.Append("Accept: text/html\r\n");
                    req.AppendFormat("Host: {0}:{1}\r\n", computername, tls ? TlsPort : NonTlsPort);
                    req.Append("\r\n\r\n");
                    buf = Encoding.UTF8.GetBytes(req.ToString());
                    MeshUtils.RecycleStringBuilder(req);
                }

                // A lost stream at this point means no request can be sent, so polling is
                // disabled.
                if (stream != null)
                {
                    stream.Write(buf, 0, buf.Length);
                }
                else
                {
                    Stop();
                    return;
                }
            }
            catch (Exception)
            {
                // Covers any failure before the reply is read. It closes the connection but leaves
                // the timer running, so the next cycle retries.
                string errMessage = "Error:Error sending Http request. ";
                CentralServer.Server?.Debug(EventSeverity.Error, errMessage, null);
                sslStream?.Close();
                sslStream?.Dispose();
                Finished(true);
                return;
            }

            // Setup the response handlers
            buf = new byte[4096];
            // Counts the header bytes gathered in buf so far. The header must fit in the 4096-byte
            // buffer.
            int offset = 0;
            try
            {
                while (true)
                {
                    try
                    {
                        // Each read appends after the bytes already held, so the header can arrive
                        // over several reads.
                        r = await stream.ReadAsync(buf, offset, buf.Length - offset).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // A read error is treated like the peer closing the connection.
                        r = 0;
                    }

                    if (r == 0)
                    {
                        Finished(true);
                        return;
                    }
                    else
                    {
                        offset += r;
                        // The accumulated bytes are decoded again on each read to look for the
                        // blank line that ends the header.
                        string pageHeader = Encoding.UTF8.GetString(buf, 0, offset);
                        int headerPos = pageHeader.IndexOf("\r\n\r\n");
                        if (headerPos != -1)
                        {
                            // We got the HTTP response header, process it
                            headerPos += 4;
                            // The header is split into lines with empty ones dropped, so
                            // headerLines[0] is the status line.
                            string[] headerLines = pageHeader.Substring(0, headerPos).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                            // Parse the first line
                            int j = headerLines[0].IndexOf(' ');
                            // Example: in "HTTP/1.1 401 Unauthorized", j is 8 and k is 12. The
                            // status slice is " 401" with a leading space, which int.TryParse
                            // accepts.
                            int k = headerLines[0].IndexOf(' ', j + 1);
                            string httpVersion = headerLines[0].Substring(0, j);
                            string httpStatus = headerLines[0].Substring(j, k - j);
                            string httpStatusText = headerLines[0].Substring(k + 1);
                            int code = 0;
                            // A status that is not a number ends the fetch without processing a
                            // body.
                            if (!int.TryParse(httpStatus, out code))
                            {
                                // Invalid http response status
                                Finished(true);
                                return;
                            }

                            // Parse all of the header values into a hashtable
                            Hashtable headerkeystable = new Hashtable();
                            for (int i = 1; i < headerLines.Length; i++)
                            {
                                // Only lines that split into exactly one name and one value on ":
                                // " are kept. Names are lowercased and a later duplicate
                                // overwrites an earlier one.
                                string[] keyvalue = headerLines[i].Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                                if (keyvalue.Length == 2)
                                {
                                    headerkeystable[keyvalue[0].ToLower()] = keyvalue[1];
                                }
                            }

                            // Figure out the content length
                            int contentLength = 0;
                            // An unparsable Content-Length leaves contentLength at 0, so the reply
                            // is handled as having an empty body.
                            if (headerkeystable.ContainsKey("content-length"))
                            {
                                int.TryParse((string)headerkeystable["content-length"], out contentLength);
                            }
                            else if ((headerkeystable.ContainsKey("transfer-encoding")) && (string.Compare((string)headerkeystable["transfer-encoding"], "chunked", true) == 0))
                            {
                                contentLength = -1; // Content-Length is specified as in the "chunked" format
                            }
                            else if ((headerkeystable.ContainsKey("connection")) && ((string)headerkeystable["connection"] == "close"))
                            {
                                contentLength = -2; // Content-Length will be specified by how much data we get back from the server
                            }
                            else
                            {
                                // Bad HTTP response.
                                Finished(true);
                                // Without a length, chunking or Connection: close there is no way
                                // to find the end of the body, so the connection is dropped.
                                return;
                            }

                            // Read any of the body content that we already have
                            using (MemoryStream body = new MemoryStream())
                            {
                                // Bytes read past the header are the start of the body and are
                                // kept.
                                if ((offset - headerPos) > 0) body.Write(buf, headerPos, offset - headerPos);

                                if (contentLength >= 0)
                                {
                                    // Example: with Content-Length 1000 and 300 body bytes already
                                    // read, 700 remain to be read.
                                    contentLength -= (offset - headerPos);

                                    while (contentLength > 0)
                                    {
                                        int length = contentLength;
                                        // Each read is capped at the buffer size and at what is
                                        // still missing.
                                        if (buf.Length < length) length = buf.Length;

                                        try
                                        {
                                            r = await stream.ReadAsync(buf, 0, length).ConfigureAwait(false);
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            r = 0;
                                        }

                                        // When the peer closes early the connection is finished
                                        // and the loop ends. The partial body is still passed on
                                        // below.
                                        if (r < 1)
                                        {
                                            Finished(true);
                                            contentLength = 0;
                                        }
                                        else
                                        {
                                            body.Write(buf, 0, r);
                                            contentLength -= r;
                                        }
                                    }
                                    ProcessWebResponse(code, headerkeystable, body.ToArray());
                                    contentLength = 0;
                                }
                                else if (contentLength == -1)
                                {
                                    using (var body2 = new MemoryStream())
                                    {
                                        // body holds raw chunked bytes as they arrive, and body2
                                        // collects the decoded data. Parsing alternates with reads
                                        // until the zero-size chunk is seen.
                                        while (contentLength == -1)
                                        {
                                            while ((body.Length >= 4) && (contentLength == -1))
                                            {
                                                string data = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
                                                // The chunk-size line must be complete before the
                                                // chunk can be parsed.
                                                int p = data.IndexOf("\r\n");
                                                if (p < 0) break; // Didn't find the EOL string, break out of the loop
                                                string chunkSizeStr = data.Substring(0, p);
                                                // Data starts after the size line's CRLF at p + 2,
                                                // and a further CRLF follows the data, hence p + 4.
                                                // Example: for "1a\r\n" plus 26 bytes and "\r\n", p
                                                // is 2 and 32 bytes are consumed.
                                                int chunkDataStart = p + 4, chunkSize = 0;
                                                if (p > 0)
                                                {
                                                    // A size that does not parse as hex stays 0 and
                                                    // therefore ends the body like the final chunk.
                                                    try { chunkSize = int.Parse(chunkSizeStr, NumberStyles.AllowHexSpecifier); }
                                                    catch (Exception) { }
                                                }
                                                // The zero-size chunk marks the end: the decoded
                                                // data is processed and the loop exits.
                                                if (chunkSize == 0)
                                                {
                                                    // We are done, process the data
                                                    ProcessWebResponse(code, headerkeystable, body2.ToArray());
                                                    contentLength = 0;
                                                    break; // Break out of the loop
                                                }
                                                else
                                                {
                                                    // Parsing waits until the whole chunk and its
                                                    // trailing CRLF have arrived.
                                                    if (body.Length < (chunkDataStart + chunkSize)) break; // We don't have the full buffer, so break out of the loop.
                                                    byte[] bin = body.GetBuffer();
                                                    body2.Write(bin, p + 2, chunkSize);
                                                    int total = (int)body.Length;
                                                    if (total > (chunkDataStart + chunkSize))
                                                    {
                                                        // The unconsumed tail is shifted to the front of the
                                                        // stream's own buffer, and SetLength trims it, so
                                                        // the next pass starts at a size line.
                                                        Array.Copy(bin, chunkDataStart + chunkSize, bin, 0, total - (chunkDataStart + chunkSize));
                                                    }
                                                    body.SetLength(total - (chunkDataStart + chunkSize));
                                                    offset += chunkDataStart + chunkSize;
                                                }
                                            }
                                            if (contentLength == -1)
                                            {
                                                // Read more of the chunked body
                                                try
                                                {
                                                    r = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                                                }
                                                catch (ObjectDisposedException)
                                                {
                                                    r = 0;
                                                }

                                                // A close before the final chunk discards the
                                                // partial body without processing it.
                                                if (r == 0)
                                                {
                                                    Finished(true);
                                                    return;
                                                }

                                                body.Write(buf, 0, r);
                                            }
                                        }
                                    }
                                }
                                else if (contentLength == -2)
                                {
                                    // With Connection: close the body ends only when the peer
                                    // closes, so everything is read until then.
                                    while (true)
                                    {
                                        try
                                        {
                                            r = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            r = 0;
                                        }

                                        // End of stream is the normal completion here, so the
                                        // accumulated body is processed.
                                        if (r == 0)
                                        {
                                            Finished(true);
                                            ProcessWebResponse(code, headerkeystable, body.ToArray());
                                            return;
                                        }

                                        body.Write(buf, 0, r);
                                    }
                                }
                            }
                            headerkeystable = null;
                            // Only one response is handled per fetch. Any further request comes
                            // from ProcessWebResponse or a later tick.
                            return;
                        }
                        else if (offset == buf.Length)
                        {
                            // The response header does not fit in the buffer.
                            Finished(true);
                            // Header lines that do not fit in 4096 bytes make the reply unusable.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure during the read closes the connection but leaves the timer
                // running.
                Finished(true);
                string errMessage = "Error:Unhandled error. ";
                CentralServer.Server?.Debug(EventSeverity.Error, errMessage, ex);
                return;
            }
        }

        /// <summary>
        /// The sixteen lowercase hex digits used for client nonces.
        /// </summary>
        static char[] getcnonce_characters = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
        /// <summary>
        /// Maps each random byte to a hex digit by taking it modulo 16. Since 256 is divisible by
        /// 16, each digit is equally likely, and a length of 10 gives 10 hex characters.
        /// </summary>
        private string getcnonce(int length)
        {
            char[] r = new char[length];
            byte[] ro = new byte[length];
            MeshUtils.CryptoRandom.GetBytes(ro);
            for (int i = 0; i < length; i++) { r[i] = getcnonce_characters[ro[i] % getcnonce_characters.Length]; }
            return new string(r);
        }

        /// <summary>
        /// Formats the count as uppercase hex padded to length. For example, length 8 gives the
        /// format "X08".
        /// </summary>
        private string getnc(int length, bool increment = false)
        {
            if (increment) { getnc_nc++; }
            return getnc_nc.ToString(string.Format("X0{0}", length));
        }

        /// <summary>
        /// Handles one parsed reply. Every path ends by closing the connection, then may refetch at
        /// once or disable polling, depending on refetch.
        /// </summary>
        private void ProcessWebResponse(int code, Hashtable headerkeystable, byte[] data)
        {
            if (amt == null) return;
            string webdata = Encoding.UTF8.GetString(data);
            if (code == 200)
            {
                // Good to go, parse the output
                refetch = 0;
                // A recognized page yields the link power state. The system id is parsed but not
                // used here.
                if (ProcessAmtWebPage(webdata, out int state, out Guid systemid))
                {
                    // Logs only on a change, then stores the translated node power state in the
                    // database.
                    if (state != PreviousState)
                    {
                        CentralServer.Server.Debug(EventSeverity.Information, string.Format("Message:Intel AMT Power Poll: {0}, S{1}, node={2}.", amt.Name, state, computername), null);
                        int nodepowerstate = TranslatePeerLinkPowerStateToNodePowerState(state);
                        MeshDatabase.DB.ChangePowerStateInDb(amt.NodeId, nodepowerstate);
                    }

                    // This is a HTTP response, read the power state
                    if (state != PreviousState)
                    {
                        amt.OnFetchedStateChange(state);
                    }

                    // On a change after the first result, the boost has done its work and is
                    // cleared, so the elapsed handler returns to the long cycle.
                    if ((PreviousState != -1) && (state != PreviousState))
                    {
                        // We are not in the first fetch and the power state have changed, stop the polling boost.
                        lock (pollingCycleLock)
                        {
                            PoolingBoost = DateTime.MinValue;
                        }
                    }

                    // Saved only after a successful parse, so a failed page does not count as a
                    // state change.
                    PreviousState = state;
                }
                else
                {
                    // We got an unexpected response.
                    CentralServer.Server.Debug(EventSeverity.Information, string.Format("Message:Intel AMT Power Poll Unable to process HTTP response {0}, Length={1}, node={2}.", code, webdata.Length, computername), null);
                }
            }
            else if (code == 401)
            {
                // We got 401, that means we need to authenticate
                if (arealm != null)
                {
                    // Logged only when a realm was already known, meaning an authorized request
                    // was challenged again.
                    CentralServer.Server.Debug(EventSeverity.Information, string.Format("Message:Intel AMT Power Poll: HTTP response {0}, Length={1}, node={2}.", code, webdata.Length, computername), null);
                }

                if (headerkeystable.ContainsKey("www-authenticate"))
                {
                    // Attempt to authenticate
                    string authenticate = (string)headerkeystable["www-authenticate"];
                    // Missing fields come back null. Opaque is optional, but realm, nonce and qop
                    // are all needed before an authorized request is attempted.
                    arealm = GetHttpArgValue(authenticate, "realm");
                    anonce = GetHttpArgValue(authenticate, "nonce");
                    aqop = GetHttpArgValue(authenticate, "qop");
                    opaque = GetHttpArgValue(authenticate, "opaque");
                    // Counting only complete challenges keeps an unusable header from triggering a
                    // refetch.
                    if ((arealm != null) && (anonce != null) && (aqop != null))
                    {
                        // If we need to authenticate, don't close the connection and re-fetch immediately.
                        refetch++;
                    }
                }
            }
            else
            {
                CentralServer.Server.Debug(EventSeverity.Warning, string.Format("Warning:Intel AMT Power Poll: Unknown HTTP response {0}, Length={1}, node={2}.", code, webdata.Length, computername), null);
            }

            // Close the connection and start over
            Finished(true);
            // Trace: the first 401 gives 1 and an immediate authorized retry, and a 200 resets the
            // count to 0. Repeated challenges at 2 and 3 wait for the timer, and 4 stops polling
            // until NodeBlockChanged or Start.
            if (refetch == 1) { PerformDataFetch(); return; } // We need to re-fetch, start right away.
            // StopTimer is used instead of Stop because the connection is already closed just
            // above.
            if (refetch == 4) { StopTimer(); return; } // The data was not fetch properly many times.
        }

        /// <summary>
        /// Process a Intel AMT page
        /// </summary>
        private bool ProcessAmtWebPage(string page, out int state, out Guid systemid)
        {
            int pos1, pos2;
            state = 0;
            systemid = Guid.Empty;

            // An empty body cannot contain a state, so the caller logs it as unexpected.
            if ((page == null) || (page.Length == 0)) return false;
            // NUC style
            if ((pos1 = page.IndexOf("Power</td>\n\t<td>")) > 0)
            {
                // 16 is the length of the marker text, so pos1 points at the power state word.
                pos1 += 16;
                if ((pos2 = page.IndexOf("System ID</td>\n\t<td>", pos1)) == -1) return false;
                pos2 += 20;
            }
            // Ironlake style
            else if ((pos1 = page.IndexOf("<p>Power\n\t<td class=r1>")) > 0)
            {
                pos1 += 23;
                if ((pos2 = page.IndexOf("<p>System ID\n\t<td class=r1>", pos1)) == -1) return false;
                pos2 += 27;
            }
            // Lenovo style
            else if ((pos1 = page.IndexOf("<p>Power\n  <td class=r1>")) > 0)
            {
                pos1 += 24;
                if ((pos2 = page.IndexOf("<p>System ID\n  <td class=r1>", pos1)) == -1) return false;
                pos2 += 28;
            }
            // Toshiba? style
            else if ((pos1 = page.IndexOf("<p>Power</p></td>\n<td class=r1>")) > 0)
            {
                pos1 += 31;
                if ((pos2 = page.IndexOf("<p>System ID</p></td>\n<td class=r1>", pos1)) == -1) return false;
                pos2 += 35;
            }
            // Unknown style (observered on MESH Viewer S2-S5). Remote Desktop works properly.
            else if ((pos1 = page.IndexOf("<p>Power\n\t<td>")) > 0)
            {
                pos1 += 14;
                if ((pos2 = page.IndexOf("<p>System ID\n\t<td>", pos1)) == -1) return false;
                pos2 += 18;
            }
            else
            {
                return false;
            }
            // The system id is read as the 36 characters of a hyphenated GUID.
            if (!Guid.TryParse(page.Substring(pos2, 36), out systemid))
            {
                CentralServer.Server.Debug(EventSeverity.Warning, string.Format("Warning:Unable to parse Intel AMT GUID: {0}.", page.Substring(pos2, 36)), null);
                return false;
            }
            // Only the first two letters decide the state. Example: "Off<" becomes "off<", which
            // gives state 5.
            string stateString = page.Substring(pos1, 4).ToLower();
            if (stateString.StartsWith("on"))
            {
                state = 0;
            }
            else if (stateString.StartsWith("of"))
            {
                state = 5;
            }
            else if (stateString.StartsWith("st"))
            {
                state = 3;
            }
            else if (stateString.StartsWith("hi"))
            {
                state = 4;
            }
            else
            {
                CentralServer.Server.Debug(EventSeverity.Warning, string.Format("Warning:Unable to parse Intel AMT power state: {0}.", stateString), null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the quoted value of arg. Example: in text with nonce="abc" starting at index 20,
        /// the value starts at 20 + 5 + 2 = 27 and ends before the next quote.
        /// </summary>
        private static string GetHttpArgValue(string str, string arg)
        {
            int pstart = str.IndexOf(arg + "=\"");
            if (pstart < 0) return null;
            int pend = str.IndexOf("\"", pstart + arg.Length + 3);
            if (pend < 0) return null;
            return str.Substring(pstart + arg.Length + 2, (pend - (pstart + arg.Length + 2)));
        }

        /// <summary>
        /// This is used to allow the plugin to boost the polling rate immediately after testing an action.
        /// </summary>
        public void BoostStatePollingRate(int expectedstate)
        {
            CentralServer.Server.Debug(EventSeverity.Information, string.Format("Message:Intel AMT Pooling Speed up: {0}", amt.Name), null);
            lock (pollingCycleLock)
            {
                // Renewing without touching Interval keeps an active boost from resetting the
                // pending countdown again.
                if (PoolingBoost != DateTime.MinValue)
                {
                    PoolingBoost = DateTime.Now;
                    return;
                }
                PoolingBoost = DateTime.Now;
                attemptTimer.Interval = StartPollingCycle;
            }
        }

        /// <summary>
        /// Intel LinkStates
        /// 0x0 S0 Power on.             \Power State Numbering
        /// 0x1 S1 Power on, suspended.  \States S1, S2, and S3 are all the
        /// 0x2 S2 Power on, suspended.  \same HW state.
        /// 0x3 S3 Suspended.
        /// 0x4 S4 Hibernated.
        /// 0x5 S5 Soft off.
        /// 
        /// MeshCentral Node Power states
        /// Down                0  
        /// Connected           4 
        /// NotConnected        2
        /// Sleeping            7
        /// Hibernating         6
        /// AcPower             1
        /// Battery            16
        /// AcPowerFull       257
        /// BatteryFull        32
        /// LowBattery        512
        /// LowChargingBattery 64
        /// CriticalBattery   128
        /// </summary>
        private int TranslatePeerLinkPowerStateToNodePowerState(int linkpowerstate)
        {
            // Traced mapping: 0 gives 0, 1 to 3 give 4, 4 gives 5, 5 gives 2, 6 gives 6, and any
            // other value keeps 7. Example: an "Off" page yields state 5, stored as 2.
            int peerstate = 7;
            if (linkpowerstate == 0) peerstate = 0;
            else if (linkpowerstate == 1) peerstate = 4;
            else if (linkpowerstate == 2) peerstate = 4;
            else if (linkpowerstate == 3) peerstate = 4;
            else if (linkpowerstate == 4) peerstate = 5;
            else if (linkpowerstate == 5) peerstate = 2;
            else if (linkpowerstate == 6) peerstate = 6; // Internal Hibernate State
            return peerstate;
        }

    }
}
