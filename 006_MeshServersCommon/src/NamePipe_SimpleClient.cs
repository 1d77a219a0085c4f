using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO.Pipes;
using System.Security.Principal;

using MeshInterface;

using static MeshServersCommon.SoftwareManager;



namespace MeshServersCommon 
{
    /// <summary>
    /// Provides a client implementation for NamePipe connection instead of using TCP connection. Currently this is a One way only connection logic to work with Services
    /// such as IIS website resetter, URL Rewrite installer.
    /// This is not a command execution mechanism but simply a service/task trigger.
    /// </summary>
    public class NamePipe_SimpleClient
    {

        /// <summary>
        /// Opens a pipe, writes one framed message and closes it without reading any reply. A
        /// server that is not listening within the connect timeout makes Connect throw, and nothing
        /// here catches it.
        /// </summary>
        public static void SendCommand(string pipename, SProtocolBlocks type, byte[] data)
        {
            NamedPipeClientStream pipeClient = Connect(pipename);

            WriteCommand(pipeClient, type, data);

            Disconnect(pipeClient);

            return;
        }

        private static NamedPipeClientStream Connect(string pipename)
        {
            var pipe = new NamedPipeClientStream(".", pipename, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);

            // Waits at most 6000 ms for the server end of the pipe to become available.
            pipe.Connect(6000);
            return pipe;
        }

        private static void Disconnect(NamedPipeClientStream pipe)
        {
            if (pipe != null)
            {
                pipe.Close();
            }
            pipe?.Dispose();
        }

        private static void WriteCommand(NamedPipeClientStream pipe, SProtocolBlocks type, byte[] data)
        {
            if (pipe == null)
                return;
            // Length counts the 4-byte header plus the payload, e.g. 10 payload bytes give 14. A
            // payload over 32763 bytes overflows the short.
            short Length = 4;
            if (data != null)
            {
                Length = (short)(4 + data.Length);
            }
            MemoryStream msg = MeshUtils.GetMemoryStream();
            // The header is a 2-byte type and a 2-byte length, both big-endian, so the type value
            // must fit in a short.
            msg.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(int)type)), 0, 2);
            msg.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Length)), 0, 2);
            if (data != null && data.Length > 0)
            {
                msg.Write(data, 0, data.Length);
            }
            // Only Length bytes are sent, because GetBuffer can return a buffer larger than what
            // was written.
            Write(pipe, msg.GetBuffer(), 0, Length);
            MeshUtils.RecycleMemoryStream(msg);
        }
        private static void Write(NamedPipeClientStream pipe, byte[] data, int off, int len)
        {
            if (pipe == null)
                return;
            pipe.Write(data, off, len);
            pipe.Flush();
        }

    }
}
