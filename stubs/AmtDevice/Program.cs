// Stand-in for an Intel AMT device (a device, outside this project): a plain console program that is
// the device's WS-Management service as the project's client speaks it (DotNetWSManClient and the typed
// CIM classes). HTTP with Digest authentication on <address>:16992, path /wsman; once TLS is set up
// through WS-Management (TLS setting data enabled, a TLS credential context binding a certificate whose
// key the device holds, CommitChanges) also TLS on <address>:16993 with that certificate, asking for
// the client's certificate when the settings ask for mutual authentication. What it is given is kept
// in one store of CIM instances (Device.cs), seeded with a plain device's instances at start; the
// methods it carries out are in Methods.cs. With -mps: it connects to that management presence server
// over CIRA once setup has given it what that needs (Cira.cs). It prints one line per request and per
// change it keeps.
//
//   AmtDevice.exe -address:<loopback address> [-user:<admin user>] [-password:<admin password>]
//                 [-uuid:<device uuid>] [-name:<host name>] [-version:<firmware version>] [-mps:<host>:<port>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AmtDevice
{
    public static class Program
    {
        private const int HttpPort = 16992, TlsPort = 16993; // the device's ports, constants of the client

        private static Device _device;
        private static IPAddress _address;
        private static TcpListener _tlsListener;
        private static readonly HashSet<string> Nonces = new HashSet<string>();
        private static readonly object Lock = new object();

        private static int Main(string[] args)
        {
            if (!IPAddress.TryParse(Arg(args, "address") ?? "", out _address))
            {
                Console.WriteLine("AmtDevice -address:<loopback address> [-user:<admin user>] [-password:<admin password>] [-uuid:<device uuid>] [-name:<host name>] [-version:<firmware version>] [-mps:<host>:<port>]");
                return 2;
            }
            Guid uuid = Guid.TryParse(Arg(args, "uuid") ?? "", out Guid given) ? given : Guid.NewGuid();
            _device = new Device(uuid, Arg(args, "user") ?? "admin", Arg(args, "password") ?? "", Arg(args, "name") ?? "AMT-" + uuid.ToString("N").Substring(0, 8), Arg(args, "version") ?? "16.1.25");
            _device.TlsChanged += OnTlsChanged;
            Redirection.Start(_device, _address);
            Listen(HttpPort, false);
            Console.WriteLine($"Device {uuid}, realm {_device.Realm}, admin {_device.AdminUser}, on http://{_address}:{HttpPort}/wsman");
            string mps = Arg(args, "mps");
            if (mps != null) Cira.Start(_device, _address, mps.Substring(0, mps.LastIndexOf(':')), int.Parse(mps.Substring(mps.LastIndexOf(':') + 1)));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Arg(string[] args, string name)
        {
            string prefix = "-" + name + ":";
            return args.Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(prefix.Length)).FirstOrDefault();
        }

        // The TLS port opens when TLS is first committed; each connection takes the certificate of the
        // moment, and none while TLS is off.
        private static void OnTlsChanged()
        {
            lock (Lock)
            {
                if (_tlsListener == null && _device.TlsCertificate != null) _tlsListener = Listen(TlsPort, true);
            }
        }

        private static TcpListener Listen(int port, bool tls)
        {
            var listener = new TcpListener(_address, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client) Serve(client.GetStream(), tls, false);
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        // One connection, from the network or over a CIRA channel; a CIRA channel, inside the TLS of
        // its connection, is served on 16992 also when the network gets TLS only.
        internal static void Serve(Stream stream, bool tls, bool cira)
        {
            try
            {
                if (tls)
                {
                    X509Certificate2 certificate = _device.TlsCertificate;
                    if (certificate == null) return;
                    bool mutual = _device.TlsMutual;
                    var ssl = new SslStream(stream, false, (sender, cert, chain, errors) => !mutual || _device.TrustsClient(cert));
                    ssl.AuthenticateAsServer(certificate, mutual, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                else if (!cira && !_device.AcceptsNonSecure)
                {
                    Console.WriteLine("Refused a connection on " + HttpPort + ": TLS only");
                    return;
                }
                var reader = new Reader(stream);
                while (true)
                {
                    string requestLine = reader.ReadLine();
                    if (string.IsNullOrEmpty(requestLine)) return;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out string expect) && expect.StartsWith("100", StringComparison.Ordinal))
                    {
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n", null);
                    }
                    byte[] body = reader.ReadBytes(headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0);
                    string[] parts = requestLine.Split(' ');
                    if (!Authorized(parts[0], headers))
                    {
                        string nonce = Guid.NewGuid().ToString("N");
                        lock (Nonces) Nonces.Add(nonce);
                        Write(stream, $"HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"{_device.Realm}\", nonce=\"{nonce}\", stale=\"false\", qop=\"auth\"\r\nContent-Length: 0\r\n\r\n", null);
                        continue;
                    }
                    if (parts.Length < 2 || parts[0] != "POST" || !parts[1].StartsWith("/wsman", StringComparison.Ordinal))
                    {
                        Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n", null);
                        continue;
                    }
                    bool fault;
                    byte[] answer = Encoding.UTF8.GetBytes(_device.Handle(Encoding.UTF8.GetString(body), out fault));
                    Write(stream, $"HTTP/1.1 {(fault ? "400 Bad Request" : "200 OK")}\r\nContent-Type: application/soap+xml;charset=UTF-8\r\nContent-Length: {answer.Length}\r\n\r\n", answer);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException)) Console.WriteLine("Connection ended: " + ex.Message);
            }
        }

        private static void Write(Stream stream, string head, byte[] body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            if (body != null) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        // HTTP Digest (RFC 2617, MD5, qop auth or none) against the digest the device keeps for each
        // account: MD5 of "user:realm:password", as the admin ACL methods set it.
        private static bool Authorized(string method, Dictionary<string, string> headers)
        {
            if (!headers.TryGetValue("Authorization", out string authorization) || !authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
            var p = Regex.Matches(authorization.Substring(7), "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            if (!p.TryGetValue("username", out string user) || !p.TryGetValue("nonce", out string nonce) || !p.TryGetValue("response", out string response)) return false;
            lock (Nonces) if (!Nonces.Contains(nonce)) return false;
            string ha1 = _device.UserDigest(user);
            if (ha1 == null || !p.TryGetValue("realm", out string realm) || realm != _device.Realm) return false;
            string ha2 = Md5(method + ":" + (p.TryGetValue("uri", out string uri) ? uri : ""));
            string expected = p.TryGetValue("qop", out string qop)
                ? Md5(ha1 + ":" + nonce + ":" + p["nc"] + ":" + p["cnonce"] + ":" + qop + ":" + ha2)
                : Md5(ha1 + ":" + nonce + ":" + ha2);
            return string.Equals(expected, response, StringComparison.OrdinalIgnoreCase);
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create()) return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        internal static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        // Lines and counted bytes of an HTTP exchange, read through one buffer.
        private sealed class Reader
        {
            private readonly Stream _stream;
            private readonly byte[] _buffer = new byte[16384];
            private int _start, _end;

            public Reader(Stream stream)
            {
                _stream = stream;
            }

            private bool Fill()
            {
                if (_start < _end) return true;
                _start = 0;
                _end = _stream.Read(_buffer, 0, _buffer.Length);
                return _end > 0;
            }

            public string ReadLine()
            {
                var line = new StringBuilder();
                while (Fill())
                {
                    char c = (char)_buffer[_start++];
                    if (c == '\n') return line.ToString().TrimEnd('\r');
                    line.Append(c);
                }
                return line.Length > 0 ? line.ToString() : null;
            }

            public byte[] ReadBytes(int count)
            {
                var bytes = new byte[count];
                for (int read = 0; read < count;)
                {
                    if (!Fill()) throw new IOException("The connection closed within a request");
                    int n = Math.Min(count - read, _end - _start);
                    Array.Copy(_buffer, _start, bytes, read, n);
                    _start += n;
                    read += n;
                }
                return bytes;
            }
        }
    }
}
