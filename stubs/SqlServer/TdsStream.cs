// Stand-in for Microsoft SQL Server: TDS packets on the socket. A message is one or more packets of an
// 8-byte header (type, status with end-of-message bit 0x01, big-endian length, SPID, packet id, window).
using System;
using System.IO;
using System.Net.Sockets;

namespace SqlServer
{
    public class TdsStream
    {
        public const byte SqlBatch = 0x01;
        public const byte Rpc = 0x03;
        public const byte TabularResult = 0x04;
        public const byte Attention = 0x06;
        public const byte TransactionManager = 0x0E;
        public const byte Login7 = 0x10;
        public const byte PreLogin = 0x12;

        private readonly NetworkStream stream;
        private byte packetId;

        public int PacketSize { get; set; } = 4096;

        /// <summary>Status of the first packet of the last message (0x08 asks for a reset of the session).</summary>
        public byte LastStatus { get; private set; }

        public TdsStream(NetworkStream stream)
        {
            this.stream = stream;
        }

        /// <summary>Reads one whole message; returns its type, or -1 when the client has gone.</summary>
        public int ReadMessage(out byte[] payload)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            var type = -1;
            var first = true;
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    payload = null;
                    return -1;
                }

                type = header[0];
                if (first) LastStatus = header[1];
                first = false;
                var length = (header[2] << 8) | header[3];
                var data = new byte[length - 8];
                if (!ReadExactly(data, data.Length))
                {
                    payload = null;
                    return -1;
                }

                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) break;
            }

            payload = body.ToArray();
            return type;
        }

        /// <summary>Sends a whole message, cut into packets of the negotiated size.</summary>
        public void WriteMessage(byte type, byte[] data)
        {
            var max = PacketSize - 8;
            var offset = 0;
            do
            {
                var chunk = Math.Min(max, data.Length - offset);
                var last = offset + chunk >= data.Length;
                var packet = new byte[chunk + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = ++packetId;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);

            stream.Flush();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }

            return true;
        }
    }
}
