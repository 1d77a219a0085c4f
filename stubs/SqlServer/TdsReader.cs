// Stand-in for Microsoft SQL Server: reads the little-endian fields of a TDS request payload.
using System;
using System.Text;

namespace SqlServer
{
    public class TdsReader
    {
        private readonly byte[] data;

        public int Position { get; set; }

        public TdsReader(byte[] data, int position = 0)
        {
            this.data = data;
            Position = position;
        }

        public bool AtEnd => Position >= data.Length;

        public byte Byte() => data[Position++];

        public byte Peek() => data[Position];

        public ushort UShort()
        {
            var v = BitConverter.ToUInt16(data, Position);
            Position += 2;
            return v;
        }

        public uint UInt()
        {
            var v = BitConverter.ToUInt32(data, Position);
            Position += 4;
            return v;
        }

        public ulong ULong()
        {
            var v = BitConverter.ToUInt64(data, Position);
            Position += 8;
            return v;
        }

        public byte[] Bytes(int count)
        {
            var v = new byte[count];
            Buffer.BlockCopy(data, Position, v, 0, count);
            Position += count;
            return v;
        }

        /// <summary>UCS-2 text of the given number of characters.</summary>
        public string Chars(int count)
        {
            var v = Encoding.Unicode.GetString(data, Position, count * 2);
            Position += count * 2;
            return v;
        }

        /// <summary>B_VARCHAR: one byte of length in characters, then UCS-2.</summary>
        public string BVarChar() => Chars(Byte());

        /// <summary>US_VARCHAR: two bytes of length in characters, then UCS-2.</summary>
        public string UsVarChar() => Chars(UShort());

        /// <summary>Skips ALL_HEADERS (TDS 7.2 and later put it before a batch, an RPC and a transaction request).</summary>
        public void SkipAllHeaders()
        {
            var start = Position;
            var total = UInt();
            Position = start + (int)total;
        }
    }
}
