// Stand-in for Microsoft SQL Server: builds the little-endian fields and tokens of a TDS response.
using System;
using System.IO;
using System.Text;

namespace SqlServer
{
    public class TdsWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public long Length => buffer.Length;

        public byte[] ToArray() => buffer.ToArray();

        public void Clear() => buffer.SetLength(0);

        public void Byte(byte v) => buffer.WriteByte(v);

        public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));

        public void Int(int v) => Bytes(BitConverter.GetBytes(v));

        public void UInt(uint v) => Bytes(BitConverter.GetBytes(v));

        public void Long(long v) => Bytes(BitConverter.GetBytes(v));

        public void ULong(ulong v) => Bytes(BitConverter.GetBytes(v));

        public void Bytes(byte[] v) => buffer.Write(v, 0, v.Length);

        public void BVarChar(string v)
        {
            v = v ?? "";
            Byte((byte)v.Length);
            Bytes(Encoding.Unicode.GetBytes(v));
        }

        public void UsVarChar(string v)
        {
            v = v ?? "";
            UShort(v.Length);
            Bytes(Encoding.Unicode.GetBytes(v));
        }

        /// <summary>A token with a two-byte length: the body is built by the action.</summary>
        public void LengthToken(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Byte(token);
            UShort((int)inner.Length);
            Bytes(inner.ToArray());
        }

        public void Done(byte token, int status, int curCmd, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Long(rowCount);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            LengthToken(0xE3, w =>
            {
                w.Byte(type);
                w.BVarChar(newValue);
                w.BVarChar(oldValue);
            });
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            LengthToken(0xE3, w =>
            {
                w.Byte(type);
                w.Byte((byte)newValue.Length);
                w.Bytes(newValue);
                w.Byte((byte)oldValue.Length);
                w.Bytes(oldValue);
            });
        }

        /// <summary>ERROR (0xAA) for class 11 and up, INFO (0xAB) below.</summary>
        public void Message(int number, byte state, byte severity, string text, string server, string procedure, int line)
        {
            LengthToken(severity > 10 ? (byte)0xAA : (byte)0xAB, w =>
            {
                w.Int(number);
                w.Byte(state);
                w.Byte(severity);
                w.UsVarChar(text);
                w.BVarChar(server);
                w.BVarChar(procedure);
                w.Int(line);
            });
        }
    }
}
