// Stand-in for an Intel AMT device (see Program.cs): its CIRA side, the connection the device opens to
// a management presence server. Once setup has given the device a client certificate for it (one whose
// subject carries "Intel(R) Client Setup Certificate", issued by a trusted root of its store, with the
// key the device holds) and enabled a user-initiated interface, it connects with TLS to the server that
// -mps: names, with that certificate, and speaks APF: PROTOCOLVERSION with its UUID, SERVICE_REQUEST
// "pfwd@amt.intel.com", GLOBAL_REQUEST "tcpip-forward" for its ports, keep-alives both ways, and
// the channels the server opens ("forwarded-tcpip"), each one a connection to the device's own
// WS-Management service on that port (TLS on 16993), or to its storage redirection on 16994
// (Redirection.cs), with the windows of both sides kept. The server's
// certificate is taken as it comes: setup gives the device no root for it. After a drop it connects
// again a few seconds later. It prints one line per connection and per channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AmtDevice
{
    public sealed class Cira
    {
        private const byte Disconnect = 1, ServiceRequest = 5, ServiceAccept = 6, GlobalRequest = 80, RequestSuccess = 81, RequestFailure = 82,
            ChannelOpen = 90, ChannelOpenConfirmation = 91, ChannelOpenFailure = 92, ChannelWindowAdjust = 93, ChannelData = 94, ChannelClose = 97,
            ProtocolVersion = 192, KeepAliveRequest = 208, KeepAliveReply = 209;
        private const int Window = 32768, MaxData = 4096, RetrySeconds = 5, KeepAliveSeconds = 30;
        private static readonly int[] Ports = { 16992, 16993, Redirection.CiraPort };

        private readonly Device _device;
        private readonly IPAddress _address;
        private readonly string _host;
        private readonly int _port;
        private readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private Stream _stream;
        private int _nextChannel;

        private Cira(Device device, IPAddress address, string host, int port)
        {
            _device = device;
            _address = address;
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Connects, and again after each drop, while the device holds what CIRA needs.
        /// </summary>
        public static void Start(Device device, IPAddress address, string host, int port)
        {
            var cira = new Cira(device, address, host, port);
            new Thread(() =>
            {
                while (true)
                {
                    X509Certificate2 certificate = device.CiraCertificate();
                    if (certificate != null)
                    {
                        try { cira.Run(certificate); }
                        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is AuthenticationException) { Console.WriteLine("CIRA connection ended: " + ex.Message); }
                    }
                    Thread.Sleep(RetrySeconds * 1000);
                }
            }) { IsBackground = true }.Start();
        }

        private void Run(X509Certificate2 certificate)
        {
            using (var client = new TcpClient(new IPEndPoint(_address, 0)))
            {
                client.Connect(_host, _port);
                var ssl = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => true, (sender, host, local, remote, issuers) => certificate);
                ssl.AuthenticateAsClient(_host, new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
                _stream = ssl;
                Console.WriteLine($"CIRA connected to {_host}:{_port} as {certificate.Subject}");
                Timer keepAlive = new Timer(_ => Send(KeepAliveRequest, (int)DateTime.UtcNow.Ticks), null, KeepAliveSeconds * 1000, KeepAliveSeconds * 1000);
                try
                {
                    Send(ProtocolVersion, 1, 0, 0, _device.Uuid.ToByteArray(), new byte[64]);
                    Send(ServiceRequest, "pfwd@amt.intel.com");
                    while (Receive(ssl))
                    {
                    }
                    Console.WriteLine("CIRA disconnected by the server");
                }
                finally
                {
                    keepAlive.Dispose();
                    lock (_channels)
                    {
                        foreach (Channel channel in _channels.Values) channel.Close();
                        _channels.Clear();
                    }
                }
            }
        }

        // One message from the server; false when it ends the connection.
        private bool Receive(Stream s)
        {
            byte command = Read(s, 1)[0];
            switch (command)
            {
                case ServiceAccept:
                    if (Text(s) == "pfwd@amt.intel.com")
                    {
                        foreach (int port in Ports) Send(GlobalRequest, "tcpip-forward", (byte)1, _device.HostName, port);
                    }
                    return true;
                case RequestSuccess:
                    Console.WriteLine("CIRA port " + Int(s) + " forwarded");
                    return true;
                case RequestFailure:
                    Console.WriteLine("CIRA request refused");
                    return true;
                case KeepAliveRequest:
                    Send(KeepAliveReply, Read(s, 4));
                    return true;
                case KeepAliveReply:
                    Read(s, 4);
                    return true;
                case ChannelOpen:
                    {
                        string type = Text(s);
                        int peer = Int(s), window = Int(s);
                        Int(s); // the largest packet
                        string target = Text(s);
                        int port = Int(s);
                        string source = Text(s);
                        Int(s); // the source port
                        if (type != "forwarded-tcpip" || Array.IndexOf(Ports, port) < 0)
                        {
                            Send(ChannelOpenFailure, peer, type != "forwarded-tcpip" ? 3 : 2, 0, 0);
                            return true;
                        }
                        Channel channel;
                        lock (_channels)
                        {
                            channel = new Channel(this, ++_nextChannel, peer, window);
                            _channels[channel.Id] = channel;
                        }
                        Send(ChannelOpenConfirmation, peer, channel.Id, Window, MaxData);
                        Console.WriteLine($"CIRA channel {channel.Id} open to port {port} ({target}, from {source})");
                        new Thread(() =>
                        {
                            if (port == Redirection.CiraPort) Redirection.Serve(channel, false); else Program.Serve(channel, port == Ports[1], true);
                            lock (_channels) _channels.Remove(channel.Id);
                            channel.Close();
                            Send(ChannelClose, peer);
                            Console.WriteLine($"CIRA channel {channel.Id} closed");
                        }) { IsBackground = true }.Start();
                        return true;
                    }
                case ChannelWindowAdjust:
                    {
                        Channel channel = Find(Int(s));
                        int bytes = Int(s);
                        channel?.Adjust(bytes);
                        return true;
                    }
                case ChannelData:
                    {
                        Channel channel = Find(Int(s));
                        byte[] data = Read(s, Int(s));
                        channel?.Deliver(data);
                        return true;
                    }
                case ChannelClose:
                    Find(Int(s))?.Close();
                    return true;
                case Disconnect:
                    Read(s, 6);
                    return false;
                default:
                    throw new IOException("Unknown APF message " + command);
            }
        }

        private Channel Find(int id)
        {
            lock (_channels) return _channels.TryGetValue(id, out Channel channel) ? channel : null;
        }

        // One message: a command byte, then each field as APF writes it (numbers as 4 bytes in network
        // order, texts with their length before them, bytes as they are).
        private void Send(byte command, params object[] fields)
        {
            var message = new MemoryStream();
            message.WriteByte(command);
            foreach (object field in fields)
            {
                byte[] bytes = field is int number ? BitConverter.GetBytes(IPAddress.HostToNetworkOrder(number))
                    : field is string text ? Encoding.UTF8.GetBytes(text) : field is byte one ? new[] { one } : (byte[])field;
                if (field is string) message.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), 0, 4);
                message.Write(bytes, 0, bytes.Length);
            }
            Stream stream = _stream;
            if (stream == null) return;
            try
            {
                lock (stream)
                {
                    stream.Write(message.GetBuffer(), 0, (int)message.Length);
                    stream.Flush();
                }
            }
            // Mono's SslStream.Write wraps them in an AggregateException.
            catch (Exception ex) when ((ex is AggregateException ? ex.InnerException : ex) is Exception dropped && (dropped is IOException || dropped is ObjectDisposedException))
            {
            }
        }

        private static byte[] Read(Stream s, int count)
        {
            var bytes = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = s.Read(bytes, read, count - read)) <= 0) throw new IOException("The server closed the connection");
            }
            return bytes;
        }

        private static int Int(Stream s)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Read(s, 4), 0));
        }

        private static string Text(Stream s)
        {
            return Encoding.UTF8.GetString(Read(s, Int(s)));
        }

        // A channel as the stream the WS-Management service reads and writes: what the server sends
        // is read from it, what is written goes out as channel data within the server's window.
        private sealed class Channel : Stream
        {
            private readonly Cira _cira;
            private readonly Queue<byte[]> _received = new Queue<byte[]>();
            private readonly int _peer;
            private byte[] _current = new byte[0];
            private int _offset, _credits, _consumed;
            private bool _closed;

            public Channel(Cira cira, int id, int peer, int credits)
            {
                _cira = cira;
                Id = id;
                _peer = peer;
                _credits = credits;
            }

            public int Id { get; }

            public void Deliver(byte[] data)
            {
                lock (this)
                {
                    _received.Enqueue(data);
                    Monitor.PulseAll(this);
                }
            }

            public void Adjust(int bytes)
            {
                lock (this)
                {
                    _credits += bytes;
                    Monitor.PulseAll(this);
                }
            }

            public override void Close()
            {
                lock (this)
                {
                    _closed = true;
                    Monitor.PulseAll(this);
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n, adjust = 0;
                lock (this)
                {
                    while (_offset == _current.Length)
                    {
                        if (_received.Count > 0)
                        {
                            _current = _received.Dequeue();
                            _offset = 0;
                        }
                        else if (_closed) return 0;
                        else Monitor.Wait(this);
                    }
                    n = Math.Min(count, _current.Length - _offset);
                    Array.Copy(_current, _offset, buffer, offset, n);
                    _offset += n;
                    if ((_consumed += n) >= Window / 2)
                    {
                        adjust = _consumed;
                        _consumed = 0;
                    }
                }
                if (adjust > 0) _cira.Send(ChannelWindowAdjust, _peer, adjust);
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    int n;
                    lock (this)
                    {
                        while (_credits == 0 && !_closed) Monitor.Wait(this);
                        if (_closed) throw new IOException("The channel is closed");
                        n = Math.Min(Math.Min(count, _credits), MaxData);
                        _credits -= n;
                    }
                    var data = new byte[n];
                    Array.Copy(buffer, offset, data, 0, n);
                    _cira.Send(ChannelData, _peer, n, data);
                    offset += n;
                    count -= n;
                }
            }

            public override void Flush()
            {
            }

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
