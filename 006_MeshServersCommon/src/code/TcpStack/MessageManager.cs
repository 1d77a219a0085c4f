/*
 * Runs a component's mutual-TLS mesh messaging: outgoing messages are queued and pushed to every
 * connected peer, and incoming capsules are queued and handed to a callback. MessageManager builds
 * one TLS client per configured peer IP. When its own component type has a message port, it also
 * builds a TLS server. Start launches a dedicated loop per duty: server, receive dispatch, client
 * reconnect, keep-alive and send. Those loops run while Status is Started and are woken through
 * AutoResetEvents. MtlsSettings loads the ports, peer IPs, timing values and certificates that the
 * MessageManager constructor takes.
 */
using MeshInterface;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.BlastMessage;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.TcpStack
{
    /// <summary>
    /// Public surface of the messaging manager, so callers can queue messages and read counters and
    /// queues without depending on the concrete thread and event wiring.
    /// </summary>
    public interface IMessageManager
    {
        MessageManager.StatusCodes Status { get; }

        Dictionary<EmaServerComponentType.Type, List<string>> ServersIps { get; }

        Dictionary<EmaServerComponentType.Type, ushort> MessagePorts { get; set; }

        uint TcpConnRetrySeconds { get; set; }

        ushort TcpConnIdleSeconds { get; set; }

        int Inbound { get; set; }

        int Outbound { get; set; }

        ConcurrentQueue<byte[]> MessagesToSend { get; }

        ConcurrentQueue<MessageCapsule> ReceivedMessages { get; set; }

        byte[] ConvertToByteArray(object obj);

        object ConvertToObject(byte[] byteArray);

        void SendMessage(string label, byte[] message);

        MessageManager.StatusCodes GetStatus();

        void Start();

        void Stop();
    }


    public class MessageManager : IMessageManager
    {
        private readonly EmaServerComponentType.Type _serverComponentType;
        private readonly X509Certificate2 _serverComponentCert;
        private readonly X509Certificate2 _rootCert;
        private readonly byte[] _crl;
        /// <summary>
        /// Counters behind Inbound and Outbound, changed through Interlocked because the send,
        /// receive and caller threads all touch them.
        /// </summary>
        private int _inbound;
        private int _outbound;
        private Thread _tcpServerThread;
        private Thread _messageReceivingThread;
        private Thread _tcpClientConnectThread;
        private Thread _tcpClientKeepAliveThread;
        private Thread _messageSendingThread;
        private readonly List<ITcpTlsClient> _tcpClients;

        /// <summary>
        /// Each event wakes one worker loop. Stop sets all of them so loops blocked in WaitOne see
        /// the new Status and exit instead of waiting out their timeout.
        /// </summary>
        private readonly AutoResetEvent _messageSendAre;
        private readonly AutoResetEvent _messageReceiveAre;
        private readonly AutoResetEvent _retryAre;
        private readonly AutoResetEvent _idleRre;
        private readonly AutoResetEvent _runServerAre;

        /// <summary>
        /// Milliseconds the server loop waits after a failed start before trying again: 20000 ms,
        /// or 20 seconds.
        /// </summary>
        private static ushort RetryServerStart { get; } = 20000;
        private readonly ITcpTlsGen _tcpTlsGen;
        private readonly ITcpTlsServer _tcpServer;
        /// <summary>
        /// Callback that receives each dequeued label and payload on the receiving thread.
        /// </summary>
        private readonly Action<string, byte[]> _onReadComplete;

        public enum StatusCodes
        {
            Init = 0,
            Started = 1,
            Stopped = 2,
            Error = 3
        }

        public Dictionary<EmaServerComponentType.Type, ushort> MessagePorts { get; set; }
        public StatusCodes Status { get; private set; }

        public Dictionary<EmaServerComponentType.Type, List<string>> ServersIps { get; private set; }

        public uint TcpConnRetrySeconds { get; set; }

        public ushort TcpConnIdleSeconds { get; set; }

        public int Inbound
        {
            get => _inbound;
            set => Interlocked.Exchange(ref _inbound, value);
        }

        public int Outbound
        {
            get => _outbound;
            set => Interlocked.Exchange(ref _outbound, value);
        }

        public ConcurrentQueue<byte[]> MessagesToSend { get; private set; }
        public ConcurrentQueue<MessageCapsule> ReceivedMessages { get; set; }

        /// <summary>
        /// Only a component whose own type has an entry in messagePorts gets the server, its
        /// receive queue and the two server-side events. Otherwise ReceivedMessages, _tcpServer,
        /// _messageReceiveAre and _runServerAre stay null, and Start and Stop repeat the same
        /// ContainsKey check before touching them.
        /// </summary>
        public MessageManager(EmaServerComponentType.Type serverComponentType, Action<string, byte[]> onReadComplete, Dictionary<EmaServerComponentType.Type, List<string>> targetServerComponentsIps, Dictionary<EmaServerComponentType.Type, ushort> messagePorts, X509Certificate2 rootCert, X509Certificate2 serverComponentCert, byte[] crl, uint tcpConnRetrySeconds, ushort tcpConnIdleSeconds, ITcpTlsGen tcpTlsGen, code.DoSMitigation.DoSMitigationServices dosMitigationServices)
        {
            _tcpTlsGen = tcpTlsGen;
            MessagesToSend = new ConcurrentQueue<byte[]>();
            _serverComponentType = serverComponentType;
            _onReadComplete = onReadComplete;
            TcpConnRetrySeconds = tcpConnRetrySeconds;
            TcpConnIdleSeconds = tcpConnIdleSeconds;
            _crl = crl;
            _serverComponentCert = serverComponentCert;
            _rootCert = rootCert;
            MessagePorts = messagePorts;
            ServersIps = targetServerComponentsIps;
            Status = StatusCodes.Init;
            _messageSendAre = new AutoResetEvent(false);
            _retryAre = new AutoResetEvent(false);
            _idleRre = new AutoResetEvent(false);
            _tcpClients = new List<ITcpTlsClient>();
            _inbound = 0;
            _outbound = 0;

            if (MessagePorts.ContainsKey(_serverComponentType))
            {
                _messageReceiveAre = new AutoResetEvent(false);
                _runServerAre = new AutoResetEvent(false);
                ReceivedMessages = new ConcurrentQueue<MessageCapsule>();
                // ReceiveMessage is passed as the server's delivery callback, so capsules read by
                // the server land in ReceivedMessages.
                _tcpServer = _tcpTlsGen.CreateTlsTcpServer(_serverComponentCert, _rootCert, _crl, MessagePorts[_serverComponentType], ReceiveMessage, dosMitigationServices);
            }
        }

        public void Start()
        {
            try
            {
                // Status must be Started before any thread is launched, because every worker loop
                // checks it on entry and would exit at once otherwise.
                Status = StatusCodes.Started;

                if (MessagePorts.ContainsKey(_serverComponentType))
                {
                    RunTcpServer();
                    RunReceivedMessageProcess();
                }

                // Clients are built before the connect and send loops start, since both iterate
                // _tcpClients. A missing port for a peer type throws here, which lands in the
                // catch below.
                InitClientsToConnect();
                RunTcpClientConnectProcess();
                RunTcpClientKeepAliveProcess();
                RunSendMessageProcess();
            }
            catch (Exception e)
            {
                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
                // Stop sets Status to Stopped, so Error is assigned after it to leave the failed
                // start visible to GetStatus.
                Stop();
                Status = StatusCodes.Error;
            }
        }

        public void Stop()
        {
            // Status is changed before the events are set, so a loop that wakes rechecks its while
            // condition, sees Stopped and leaves.
            Status = StatusCodes.Stopped;
            _idleRre.Set();
            _retryAre.Set();
            _messageSendAre.Set();
            foreach (var t in _tcpClients)
            {
                t.Stop();
            }

            if (MessagePorts.ContainsKey(_serverComponentType))
            {
                _tcpServer.Stop();
                _runServerAre.Set();
                _messageReceiveAre.Set();
            }
        }

        /// <summary>
        /// Returns null for a null object; otherwise the BinaryFormatter bytes of the whole object
        /// graph.
        /// </summary>
        public byte[] ConvertToByteArray(object obj)
        {
            byte[] byteArray = null;

            if (obj != null)
            {
                var formatter = new BinaryFormatter();

                using (var memoryStream = new MemoryStream())
                {
                    formatter.Serialize(memoryStream, obj);
                    byteArray = memoryStream.ToArray();
                }
            }
            return byteArray;
        }

        /// <summary>
        /// Returns null for null input, and also when deserialization throws, after logging the
        /// exception, so callers must check for null.
        /// </summary>
        public object ConvertToObject(byte[] byteArray)
        {
            object obj = null;

            if (byteArray != null)
            {
                try
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // Peers send only int signals and string stats; a string is read without the binder.
                        var bf = new BinaryFormatter { Binder = new BlastMessageBinder<int>() };
                        memoryStream.Write(byteArray, 0, byteArray.Length);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        obj = bf.Deserialize(memoryStream);
                    }
                }
                catch (Exception e)
                {
                    MeshLogger.Trace("Unexpected exception message:" + e.Message + " trace:" + e.StackTrace, SoftwareManager.EventSeverity.Console);
                }
            }
            return obj;
        }


        public StatusCodes GetStatus()
        {
            return Status;
        }

        private void RunTcpServer()
        {
            // The async lambda means this thread ends at the first await, and the loop carries on
            // as a continuation. If StartAsync returns normally while still Started, the loop
            // calls it again.
            _tcpServerThread = new Thread(async () =>
            {
                while (Status == StatusCodes.Started)
                {
                    try
                    {
                        MeshLogger.Trace($"TcpTlsServer started at {EmaServerComponentType.Name[_serverComponentType]}",
                            SoftwareManager.EventSeverity.Console);
                        await _tcpServer.StartAsync();
                    }
                    catch (Exception e)
                    {
                        MeshLogger.Trace("Failed to start Server Component TcpListener for " +
                                                                                    $"{EmaServerComponentType.Name[_serverComponentType]}." +
                                                                                    $"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", 
                            SoftwareManager.EventSeverity.Console);
                        // WaitOne returns true only when Stop sets _runServerAre, which ends the
                        // retry loop. A timeout means 20 seconds passed and another start is
                        // tried.
                        if (_runServerAre.WaitOne((int)RetryServerStart))
                        {
                            break;
                        }
                    }
                }
            });
            _tcpServerThread.Start();
        }


        private void RunReceivedMessageProcess()
        {
            _messageReceivingThread = new Thread(() =>
            {
                while (Status == StatusCodes.Started)
                {
                    // An AutoResetEvent stays signaled if Set ran before this wait, so capsules
                    // enqueued while the loop was busy are not missed. Several Sets collapse into
                    // one wake-up, which is why the inner loop drains the whole queue.
                    _messageReceiveAre.WaitOne();
                    while (ReceivedMessages.Count > 0)
                    {
                        if (ReceivedMessages.TryDequeue(out var messageCap))
                        {
                            try
                            {
                                // Each callback is wrapped separately so one failing message is
                                // logged and the rest of the queue is still delivered.
                                _onReadComplete.Invoke(messageCap.Label, messageCap.Message);
                            }
                            catch (Exception e)
                            {
                                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
                            }
                        }
                    }
                }
            });
            _messageReceivingThread.Start();
        }

        /// <summary>
        /// Builds one client per non-blank IP, using the port configured for that IP's component
        /// type. For example, a type with two IP entries where one is whitespace yields one client.
        /// The list is cleared first so a repeated Start does not duplicate clients.
        /// </summary>
        private void InitClientsToConnect()
        {
            _tcpClients.Clear();
            foreach (var keyValuePair in ServersIps)
            {
                foreach (var ip in keyValuePair.Value)
                {
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        _tcpClients.Add(_tcpTlsGen.CreateTlsTcpClient(ip, MessagePorts[keyValuePair.Key], _serverComponentCert, _rootCert, _crl));
                    }
                }
            }
        }

        private void RunTcpClientConnectProcess()
        {
            _tcpClientConnectThread = new Thread(async () =>
            {
                while (Status == StatusCodes.Started)
                {
                    await ConnectPendingClients();

                    // The int cast binds before the multiply, so 20 seconds gives a 20000 ms wait.
                    // A true result means Stop signaled the event and the loop ends.
                    if (_retryAre.WaitOne((int)TcpConnRetrySeconds * 1000))
                    {
                        break;
                    }
                }
            });
            _tcpClientConnectThread.Start();
        }

        /// <summary>
        /// The Where filter is evaluated lazily while iterating, so each client's IsConnected is
        /// checked right before its connect attempt. Every attempt is logged as started or failed
        /// with the local IP, remote IP and port.
        /// </summary>
        private async Task ConnectPendingClients()
        {
            var clients = _tcpClients.Where(client => !client.IsConnected());
            foreach (var client in clients)
            {
                await client.Start();
                var vLabel = client.IsConnected() ? "started successfully" : "failed ";
                MeshLogger.Trace(
                    $"TcpTls connection {vLabel} between {EmaServerComponentType.Name[_serverComponentType]} as client-" +
                    $"{client.GetLocalIp()} and server-{client.GetRemoteIp()}:{client.GetPort()}",
                    SoftwareManager.EventSeverity.Console);
            }
        }

        private void RunTcpClientKeepAliveProcess()
        {
            _tcpClientKeepAliveThread = new Thread(() =>
            {
                while (Status == StatusCodes.Started)
                {
                    // TcpConnIdleSeconds is promoted to int, so 30 seconds gives a 30000 ms wait.
                    // Only a signal from Stop returns true and ends the loop.
                    if (_idleRre.WaitOne(TcpConnIdleSeconds * 1000))
                    {
                        break;
                    }
                    // A capsule with label "a" and an empty payload is queued on every interval,
                    // whether or not other traffic was sent. It goes through the normal send loop,
                    // so it reaches only connected clients.
                    SendMessage("a", new byte[] { });
                    MeshLogger.Trace("Queueing keep alive message from " + EmaServerComponentType.Name[_serverComponentType], SoftwareManager.EventSeverity.Console);
                }
            });
            _tcpClientKeepAliveThread.Start();
        }

        /// <summary>
        /// Any thread can call this. The message is wrapped into its coded capsule form, queued,
        /// and the send loop is woken. Outbound counts queued messages, not per-client deliveries.
        /// </summary>
        public void SendMessage(string label, byte[] message)
        {
            var msgCaps = new MessageCapsule(label, message);

            MessagesToSend.Enqueue(msgCaps.CodedMessage);
            _messageSendAre.Set();
            Interlocked.Increment(ref _outbound);
        }

        private void RunSendMessageProcess()
        {
            _messageSendingThread = new Thread(async () =>
            {
                while (Status == StatusCodes.Started)
                {
                    _messageSendAre.WaitOne();
                    while (MessagesToSend.Count > 0)
                    {
                        if (MessagesToSend.TryDequeue(out var message))
                        {
                            // Each message is broadcast to every client connected at that moment.
                            // A send failure stops only that client and the others still receive
                            // the message.
                            foreach (var client in _tcpClients.Where(i => i.IsConnected()))
                            {
                                try
                                {
                                    await client.SendMessageAsync(message);
                                }
                                catch (Exception e)
                                {
                                    // Stopping the client takes it out of the IsConnected filter
                                    // here, leaving it for the connect loop, which retries clients
                                    // that report not connected.
                                    client.Stop();
                                    MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
                                }
                            }

                            message = null;
                        }
                    }
                }
            });
            _messageSendingThread.Start();
        }

        //Called from an entirely separate thread
        public void ReceiveMessage(MessageCapsule messageCap)
        {
            // Null capsules are dropped without counting them as inbound.
            if (messageCap == null)
            {
                return;
            }
            ReceivedMessages.Enqueue(messageCap);
            _messageReceiveAre.Set();
            Interlocked.Increment(ref _inbound);
        }
    }

    /// <summary>
    /// Holds the inputs for MessageManager. Retry and idle default to 20 and 30 seconds until
    /// GetSettings replaces them from the stored settings.
    /// </summary>
    public class MtlsSettings : IMtlsSettings
    {
        private readonly IEmaSettings _emaSettings;
        public Dictionary<EmaServerComponentType.Type, List<string>> TargetServerComponentsIps { get; set; }
        public Dictionary<EmaServerComponentType.Type, ushort> MessagePorts { get; set; }
        public uint TcpConnRetrySeconds { get; set; }
        public ushort TcpConnIdleSeconds { get; set; }
        public EmaServerComponentType.Type ServerComponentType { get; set; }

        public X509Certificate2 RootCert { get; set; }

        public X509Certificate2 ServerComponentCert { get; set; }

        public MtlsSettings(EmaServerComponentType.Type serverComponentType)
        {
            TargetServerComponentsIps = null;
            MessagePorts = null;
            TcpConnRetrySeconds = 20;
            TcpConnIdleSeconds = 30;
            ServerComponentType = serverComponentType;
            _emaSettings = new MeshSettings();
        }

        /// <summary>
        /// Builds fresh port and IP dictionaries from each component type's stored JSON setting,
        /// skipping Web. Any exception, such as a missing row or invalid JSON, is logged and stops
        /// the loop, leaving whatever entries were added before it.
        /// </summary>
        public async Task GetSettings(bool getCert = false)
        {
            try
            {
                if (getCert)
                {
                    // Certificates load first, so a certificate failure is logged inside that call
                    // and the port and IP settings still load.
                    GetServerComponentCertificate();
                }

                var repo = new ServerSettingRepository();
                var settingManager = new ServerSettingManager(repo);

                //TargetServerComponentsIps
                TargetServerComponentsIps = new Dictionary<EmaServerComponentType.Type, List<string>>();
                MessagePorts = new Dictionary<EmaServerComponentType.Type, ushort>();
                foreach (EmaServerComponentType.Type componentType in Enum.GetValues(typeof(EmaServerComponentType.Type)))
                {
                    if (componentType == EmaServerComponentType.Type.Web) 
                        continue;

                    var objDb = await settingManager.GetServerSettingsAsync(EmaServerComponentType.Name[componentType]);
                    var obj = JObject.Parse(objDb.Value);

                    if (obj.ContainsKey("messagePort")) 
                    {
                        // A port enters the map only when it parses as ushort. For example, "5000"
                        // becomes 5000, while "70000" fails and leaves the type without a port, so
                        // it gets no server.
                        if (ushort.TryParse(obj["messagePort"]?.ToString(), out var port) ) 
                        { 
                            MessagePorts.Add(componentType, port);
                        }
                    }

                    if (obj.ContainsKey("serverIps") && obj["serverIps"] != null)
                    {
                        var tempIps = new List<string>();
                        foreach (var o in obj["serverIps"])
                        {
                            if (!string.IsNullOrWhiteSpace(o.ToString().Trim()))
                            {
                                tempIps.Add(o.ToString().Trim());
                            }
                        }
                        // The entry is added even when every IP was blank, giving that type an
                        // empty list and therefore no clients.
                        TargetServerComponentsIps.Add(componentType, tempIps);
                    }
                    
                    // Only the Swarm component's setting supplies the connection timing used by
                    // every component.
                    if (componentType == EmaServerComponentType.Type.Swarm)
                    {
                        if (obj.ContainsKey("TcpConnRetrySeconds") && obj["TcpConnRetrySeconds"] != null)
                        {
                            // TryParse sets its out value to 0 on failure, so an unparsable value
                            // replaces the default with 0 rather than keeping it.
                            uint.TryParse($"{obj["TcpConnRetrySeconds"]}", out uint tempTcpConnRetrySeconds);
                            TcpConnRetrySeconds = tempTcpConnRetrySeconds;
                        }

                        if (obj.ContainsKey("TcpConnIdleSeconds") && obj["TcpConnIdleSeconds"] != null)
                        {
                            ushort.TryParse($"{obj["TcpConnIdleSeconds"]}", out ushort tempTcpConnIdleSecond);
                            TcpConnIdleSeconds = tempTcpConnIdleSecond;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MeshLogger.Trace("Unexpected exception, unable to fetch MTls settings and Certificates message:" + e.Message + " trace:" + e.StackTrace,
                    SoftwareManager.EventSeverity.Console);
            }
        }

        /// <summary>
        /// Looks up the certificate under the component's certificate name followed by the machine
        /// name. A null result is turned into an exception so the catch clears ServerComponentCert.
        /// In that case RootCert is not loaded and keeps its previous value.
        /// </summary>
        private void GetServerComponentCertificate()
        {
            try
            {
                var returnValue = CertificateOperations.GetCertificateFromMachineStore(EmaServerComponentType.CertificateName[ServerComponentType] +
                                                                                     Environment.MachineName);

                ServerComponentCert = returnValue.cert;
                if (ServerComponentCert == null)
                {
                    throw new Exception($"Failed to load the certificate for {EmaServerComponentType.CertificateName[ServerComponentType]} ");
                }

                RootCert = _emaSettings.GetEmaRootCert(false);
            }
            catch (Exception e)
            {
                ServerComponentCert = null;
                MeshLogger.Trace($"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}", SoftwareManager.EventSeverity.Console);
            }
        }
    }
}
