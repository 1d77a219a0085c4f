// Stand-in for the Platform Manager's remote management console (an outside program): a command-line
// client of the protocol that PlatformManagerServer's AdminConsole reads. TLS, with an optional client
// certificate; frames of a 2-byte type and a 2-byte total length, big-endian; AUTH first; arguments
// separated by '\r'. Every frame the server sends is printed, until the wait is over.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PlatformManagerConsole
{
    public static class Program
    {
        private enum Block
        {
            AUTH = 1, KEEPALIVE = 2, EVENT = 3, CRITICALEVENT = 4, CONSOLE = 5, MANAGE = 6,
            STORAGEKEYS = 7, STORAGEKEY = 8, RUNTIMEKEYS = 9, RUNTIMEKEY = 10, SITEKEYS = 11, SITEKEY = 12,
            NEWSTATE = 13, SYNCON = 14, SYNCOFF = 15, DEPLOY = 16, REMOVEPACKAGES = 17, LAUNCH = 18,
            HALT = 19, REMOVERUNTIMES = 20, DELETESITES = 21, SITESYNC = 22, SITEDEPLOY = 23,
            UPLOADSTART = 24, UPLOADDATA = 25, UPLOADEND = 26
        }

        private static SslStream stream;

        public static int Main(string[] args)
        {
            string user = Environment.UserName, pfx = null, password = "";
            int wait = 3, first = 1;
            for (; (first < args.Length) && args[first].StartsWith("-"); first++)
            {
                string value = args[first].Substring(args[first].IndexOf(':') + 1);
                if (args[first].StartsWith("-user:")) { user = value; }
                else if (args[first].StartsWith("-cert:")) { pfx = value; }
                else if (args[first].StartsWith("-password:")) { password = value; }
                else if (args[first].StartsWith("-wait:")) { wait = int.Parse(value); }
            }
            if ((args.Length == 0) || (args[0].LastIndexOf(':') < 1))
            {
                Console.Error.WriteLine("usage: PlatformManagerConsole <host>:<port> [-user:<name>] [-cert:<pfx> -password:<password>] [-wait:<seconds>] [<command> <argument>...]");
                Console.Error.WriteLine("commands: the protocol's requests (deploy <key>..., launch <name>..., halt, removeruntimes, removepackages,");
                Console.Error.WriteLine("sitedeploy <site> <key>..., sitesync <site>..., deletesites, storagekey, runtimekey, sitekey, keepalive),");
                Console.Error.WriteLine("upload <zip> [1 [<site>]] (1 deploys it), console <name> (standard input goes to the program).");
                return 1;
            }

            int colon = args[0].LastIndexOf(':');
            var client = new TcpClient(args[0].Substring(0, colon).Trim('[', ']'), int.Parse(args[0].Substring(colon + 1)));
            // The server's certificate is taken as it is: here it is one made for trying.
            stream = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
            var certificates = new X509CertificateCollection();
            if (pfx != null) { certificates.Add(new X509Certificate2(pfx, password)); }
            stream.AuthenticateAsClient("localhost", certificates, System.Security.Authentication.SslProtocols.Tls12, false);
            new Thread(Receive) { IsBackground = true }.Start();
            Send(Block.AUTH, Encoding.UTF8.GetBytes(user));

            string command = (first < args.Length) ? args[first].ToUpperInvariant() : null;
            string[] rest = (first < args.Length) ? args.Skip(first + 1).ToArray() : new string[0];
            if (command == "UPLOAD")
            {
                Send(Block.UPLOADSTART, Encoding.UTF8.GetBytes(string.Join("\r", rest.Skip(1))));
                byte[] buffer = new byte[16384];
                using (FileStream file = File.OpenRead(rest[0]))
                {
                    for (int read; (read = file.Read(buffer, 0, buffer.Length)) > 0;) { Send(Block.UPLOADDATA, buffer.Take(read).ToArray()); }
                }
                Send(Block.UPLOADEND, null);
            }
            else if (command == "CONSOLE")
            {
                // Each line of standard input goes to the program; the console keeps itself alive
                // while it waits for one.
                byte[] name = Encoding.UTF8.GetBytes(rest[0]);
                using (new Timer(o => Send(Block.KEEPALIVE, null), null, 30000, 30000))
                {
                    for (string line; (line = Console.ReadLine()) != null;)
                    {
                        byte[] text = Encoding.UTF8.GetBytes(line), data = new byte[2 + name.Length + text.Length];
                        data[0] = (byte)(name.Length >> 8); data[1] = (byte)name.Length;
                        name.CopyTo(data, 2); text.CopyTo(data, 2 + name.Length);
                        Send(Block.CONSOLE, data);
                    }
                }
            }
            else if (command != null)
            {
                Send((Block)Enum.Parse(typeof(Block), command), Encoding.UTF8.GetBytes(string.Join("\r", rest)));
            }
            Thread.Sleep(wait * 1000);
            client.Close();
            return 0;
        }

        private static void Send(Block type, byte[] data)
        {
            int len = (data == null) ? 0 : data.Length;
            byte[] frame = new byte[4 + len];
            frame[0] = (byte)((int)type >> 8); frame[1] = (byte)type; frame[2] = (byte)((4 + len) >> 8); frame[3] = (byte)(4 + len);
            if (len > 0) { data.CopyTo(frame, 4); }
            lock (stream) { stream.Write(frame, 0, frame.Length); stream.Flush(); }
        }

        /// <summary>
        /// Prints each frame on a line: events as severity, time and text; program output as the
        /// program's name and its text; lists and keys with their '\r' shown as " | ".
        /// </summary>
        private static void Receive()
        {
            try
            {
                byte[] header = new byte[4];
                while (ReadFully(header))
                {
                    var type = (Block)((header[0] << 8) | header[1]);
                    byte[] data = new byte[((header[2] << 8) | header[3]) - 4];
                    if (!ReadFully(data)) break;
                    string text;
                    if ((type == Block.EVENT) || (type == Block.CRITICALEVENT))
                    {
                        var reader = new BinaryReader(new MemoryStream(data));
                        int severity = reader.ReadByte();
                        text = string.Format("{0} {1:u} {2}", new[] { "Information", "Warning", "Error" }[severity], new DateTime(reader.ReadInt64()), reader.ReadString());
                    }
                    else if ((type == Block.CONSOLE) || (type == Block.MANAGE))
                    {
                        // Program output, or a block of its management pipe, whose text follows the
                        // block's header (and an event's severity and time).
                        int namelen = (data[0] << 8) | data[1], skip = 0;
                        if (type == Block.MANAGE) { int block = (data[2 + namelen] << 8) | data[3 + namelen]; skip = ((block == 3) || (block == 9)) ? 13 : 4; }
                        text = Encoding.UTF8.GetString(data, 2, namelen) + "> " + Encoding.UTF8.GetString(data, 2 + namelen + skip, data.Length - 2 - namelen - skip).TrimEnd('\r', '\n');
                    }
                    else
                    {
                        text = Encoding.UTF8.GetString(data).TrimEnd('\r').Replace("\r", " | ");
                    }
                    Console.WriteLine(type + " " + text);
                }
                Console.WriteLine("DISCONNECTED");
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private static bool ReadFully(byte[] buffer)
        {
            for (int read = 0, r; read < buffer.Length; read += r)
            {
                if ((r = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }
    }
}
