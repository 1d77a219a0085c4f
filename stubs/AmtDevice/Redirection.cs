// Part of the Intel AMT device stand-in: the device's storage redirection (IDE-R) ports. Once TLS is set
// up through WS-Management it listens on <address>:16995 with TLS and the device's TLS certificate; CIRA
// channels to 16994 it serves without TLS (the connection is the CIRA one's). It answers what the native
// redirection library's stand-in (stubs/ImrSdk) sends, one line each: "IDER <floppy size> <cd size> <user>
// <password>" (OK when the account is the device's, else DENIED), "SET <primary op> <timing> <secondary
// op> <timing>" (ops 0 enable, 1 disable, 2 none; timing 0 at the next boot, else now; a primary device
// enabled now reads the first sector of each image, "READ <drive> <offset> <length>" answered "DATA <n>"
// and n bytes; then "DONE 1 1"), "CLOSE" (BYE). It prints what it is given and keeps the devices' states
// for the session.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AmtDevice
{
    internal static class Redirection
    {
        public const int TlsPort = 16995, CiraPort = 16994; // the device's redirection ports
        private const int SectorSize = 2048;
        private static readonly string[] Drives = { "floppy", "CD" };

        private static Device _device;
        private static IPAddress _address;
        private static TcpListener _listener;

        public static void Start(Device device, IPAddress address)
        {
            _device = device;
            _address = address;
            _device.TlsChanged += Listen;
        }

        private static void Listen()
        {
            lock (Drives)
            {
                if (_listener != null || _device.TlsCertificate == null) return;
                _listener = new TcpListener(_address, TlsPort);
                _listener.Start();
            }
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client) Serve(client.GetStream(), true);
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // One redirection session, from the network (TLS) or over a CIRA channel.
        internal static void Serve(Stream stream, bool tls)
        {
            try
            {
                X509Certificate2 certificate = _device.TlsCertificate;
                if (tls && certificate == null) return;
                bool mutual = _device.TlsMutual;
                using (var ssl = tls ? new SslStream(stream, false, (sender, cert, chain, errors) => !mutual || _device.TrustsClient(cert)) : null)
                {
                    ssl?.AuthenticateAsServer(certificate, mutual, SslProtocols.Tls12, false);
                    stream = ssl ?? stream;
                    long[] sizes = null;
                    bool[] now = new bool[2], atBoot = new bool[2];
                    for (string line; (line = ReadLine(stream)) != null;)
                    {
                        string[] parts = line.Split(new[] { ' ' }, 5);
                        if (parts[0] == "IDER" && parts.Length == 5)
                        {
                            bool known = _device.UserDigest(parts[3]) == Program.Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(parts[3] + ":" + _device.Realm + ":" + parts[4])));
                            Console.WriteLine($"IDER session {(known ? "opened" : "refused")} for {parts[3]}: floppy image {parts[1]} bytes, CD image {parts[2]} bytes");
                            if (known) sizes = new[] { long.Parse(parts[1]), long.Parse(parts[2]) };
                            Write(stream, known ? "OK" : "DENIED");
                        }
                        else if (parts[0] == "SET" && parts.Length == 5 && sizes != null)
                        {
                            for (int device = 0; device < 2; device++)
                            {
                                int op = int.Parse(parts[1 + device * 2]), timing = int.Parse(parts[2 + device * 2]);
                                if (op == 2) continue;
                                atBoot[device] = op == 0;
                                if (timing != 0) now[device] = op == 0;
                                Console.WriteLine($"IDER {(device == 0 ? "primary" : "secondary")} device {(op == 0 ? "enabled" : "disabled")} {(timing == 0 ? "at the next boot" : "now")}");
                            }
                            if (parts[1] == "0" && parts[2] != "0")
                            {
                                for (int drive = 0; drive < 2; drive++)
                                {
                                    if (sizes[drive] == 0) continue;
                                    Write(stream, $"READ {drive} 0 {Math.Min(SectorSize, sizes[drive])}");
                                    string data = ReadLine(stream);
                                    int count = int.Parse(data.Substring(5));
                                    byte[] sector = new byte[count];
                                    for (int read = 0; read < count;) read += stream.Read(sector, read, count - read);
                                    Console.WriteLine($"IDER read {count} bytes at 0 of the {Drives[drive]} image");
                                }
                            }
                            Write(stream, "DONE 1 1");
                        }
                        else if (parts[0] == "CLOSE")
                        {
                            Write(stream, "BYE");
                            Console.WriteLine("IDER session closed");
                            return;
                        }
                        else
                        {
                            Write(stream, "DENIED");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException)) Console.WriteLine("IDER session ended: " + ex.Message);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n'; line.Append((char)b))
            {
                if (b < 0) return null;
            }
            return line.ToString();
        }

        private static void Write(Stream stream, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
