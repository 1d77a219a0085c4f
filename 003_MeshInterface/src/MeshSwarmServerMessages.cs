/*
 * Decodes values stored as database-type records and holds message types shared with other parts
 * of the mesh. WmiData walks a byte buffer of records, each a 1-byte type code, a 2-byte
 * big-endian length and that many value bytes. It exposes the current record through valtype and
 * valraw. GetMeshWmiDBValue converts such a type code and its raw bytes into text, a Guid, a byte
 * array or null. MeshTcpTunnelStream and AgentQueryResponse only define the disconnect codes and a
 * node ID/response pair.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace MeshInterface
{
    /// <summary>
    /// Pairs a node's ID bytes with the response bytes that node returned.
    /// </summary>
    public struct AgentQueryResponse { public byte[] NodeId { get; set; } public byte[] Response { get; set; } }
	public class MeshSwarmServer
	{
        /// <summary>
        /// The type codes match the DBTYPE values in WmiData. Types it does not decode return their
        /// own name as a string, and codes outside the list return "UNKNOWN". An input too short
        /// for its type throws.
        /// </summary>
        public static object GetMeshWmiDBValue(int type, byte[] valRaw)
        {
            switch (type)
            {
                case 0: return null; //"DBTYPE_EMPTY"
                case 1: return null; // "DBTYPE_NULL"
                case 2: // return "DBTYPE_I2"
                    {
                        return Convert.ToChar(valRaw[1] << 8).ToString() + Convert.ToChar(valRaw[0]).ToString();
                    }
                case 3: // return "DBTYPE_I4"
                    {
                        // The 4 bytes are a little-endian integer, given as its decimal text.
                        return BitConverter.ToInt32(valRaw, 0).ToString();
                    }
                case 4: return "DBTYPE_R4";
                case 5: return "DBTYPE_R8";
                case 6: return "DBTYPE_CY";
                case 7: return "DBTYPE_DATE";
                case 8: return "DBTYPE_BSTR";
                case 9: return "DBTYPE_IDISPATCH";
                case 10: return "DBTYPE_ERROR";
                // Any non-zero first byte gives "True"; zero gives "False".
                case 11: return valRaw[0] != 0 ? true.ToString() : false.ToString();
                case 12: return "DBTYPE_VARIANT";
                case 13: return "DBTYPE_IUNKNOWN";
                case 14: return "DBTYPE_DECIMAL";
                // Uses the single byte as a character code, not as a number.
                case 17: return Convert.ToChar(valRaw[0]).ToString(); // return "DBTYPE_UI1"
                case 8192: return "DBTYPE_ARRAY";
                case 16384: return "DBTYPE_BYREF";
                case 16: return Convert.ToChar(valRaw[0]).ToString(); // return "DBTYPE_I1"
                case 18: return "DBTYPE_UI2"; // return "DBTYPE_UI2"
                case 19: // return "DBTYPE_UI4"
                    {
                        // Reads 4 bytes as a little-endian unsigned integer and returns its
                        // decimal text.
                        return BitConverter.ToUInt32(valRaw, 0).ToString();
                    }
                case 20: // return "DBTYPE_I8"
                    {
                        // The 8 bytes are a little-endian integer, low 4 bytes first, given as its
                        // decimal text.
                        return BitConverter.ToInt64(valRaw, 0).ToString();
                    }
                case 21: // return "DBTYPE_UI8"
                    {
                        // Reads 8 bytes as a little-endian unsigned integer and returns its
                        // decimal text.
                        return BitConverter.ToUInt64(valRaw, 0).ToString();
                    }
                // The value is GUID text in UTF-8, not 16 binary bytes. Text that is not a valid
                // GUID throws FormatException.
                case 72: return Guid.Parse(Encoding.UTF8.GetString(valRaw));// "DBTYPE_GUID"; 
                case 4096: return "DBTYPE_VECTOR";
                case 32768: return "DBTYPE_RESERVED";
                // The byte array passed in is returned as the result itself.
                case (128): return valRaw;
                case (129): // return "DBTYPE_STR"
                case (130): // return "DBTYPE_WSTR"
                    {
                        // Drops the final byte, a terminator, before decoding; for example, the 4
                        // bytes "abc" plus NUL give "abc". An empty array makes the count -1 and
                        // throws.
                        return Encoding.UTF8.GetString(valRaw, 0, valRaw.Length - 1);
                    }
                case (131): return "DBTYPE_NUMERIC";
                case (132): return "DBTYPE_UDT";
                case (133): return "DBTYPE_DBDATE";
                case (134): return "DBTYPE_DBTIME";
                case (135): return "DBTYPE_DBTIMESTAMP";
                default: return "UNKNOWN";
            }
        }

        public class WmiData
        {
            /// <summary>
            /// The record buffer being walked, and the offset where the next record's header
            /// begins.
            /// </summary>
            byte[] data;
            int ptr = 0;

            public enum DBTYPE
            {
                DBTYPE_EMPTY = 0,
                DBTYPE_NULL = 1,
                DBTYPE_I2 = 2,
                DBTYPE_I4 = 3,
                DBTYPE_R4 = 4,
                DBTYPE_R8 = 5,
                DBTYPE_CY = 6,
                DBTYPE_DATE = 7,
                DBTYPE_BSTR = 8,
                DBTYPE_IDISPATCH = 9,
                DBTYPE_ERROR = 10,
                DBTYPE_BOOL = 11,
                DBTYPE_VARIANT = 12,
                DBTYPE_IUNKNOWN = 13,
                DBTYPE_DECIMAL = 14,
                DBTYPE_UI1 = 17,
                DBTYPE_ARRAY = 0x2000,
                DBTYPE_BYREF = 0x4000,
                DBTYPE_I1 = 16,
                DBTYPE_UI2 = 18,
                DBTYPE_UI4 = 19,
                DBTYPE_I8 = 20,
                DBTYPE_UI8 = 21,
                DBTYPE_GUID = 72,
                DBTYPE_VECTOR = 0x1000,
                DBTYPE_RESERVED = 0x8000,
                DBTYPE_BYTES = 128,
                DBTYPE_STR = 129,
                DBTYPE_WSTR = 130,
                DBTYPE_NUMERIC = 131,
                DBTYPE_UDT = 132,
                DBTYPE_DBDATE = 133,
                DBTYPE_DBTIME = 134,
                DBTYPE_DBTIMESTAMP = 135,
            }

            public WmiData(byte[] data)
            {
                this.data = data;
            }

            /// <summary>
            /// Type and bytes of the record GetNext last read; Reset clears them.
            /// </summary>
            public DBTYPE valtype = DBTYPE.DBTYPE_EMPTY;
            public byte[] valraw = null;
            public int colcount = 0;
            public int rowcount = 0;

            /// <summary>
            /// Returns false at the end of the data or when a value's length runs past the data. On
            /// false, valtype and valraw may hold a partly read or previous value. A record's
            /// 3-byte header must fit before the end, so a record of zero length can end exactly
            /// at the end.
            /// </summary>
            public bool GetNext()
            {
                // ptr must leave room for the 3-byte header; for example, with 10 bytes of data,
                // ptr 7 is read and ptr 8 ends the walk.
                if ((data.Length < 3) || ((data.Length - 3) < ptr)) { return false; }
                valtype = (DBTYPE)data[ptr];
                // The length is big-endian and counts only the value bytes, not the 3-byte header.
                int len = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, ptr + 1));
                if (len > data.Length - ptr - 3) { return false; }
                valraw = new byte[len];
                Array.Copy(data, ptr + 3, valraw, 0, len);
                // Moves past the header and value, so the next call reads the record that follows.
                ptr += len + 3;
                return true;
            }

            /// <summary>
            /// Rewinds to the first record so the buffer can be walked again.
            /// </summary>
            public bool Reset()
            {
                ptr = 0;
                valtype = DBTYPE.DBTYPE_EMPTY;
                valraw = null;
                return true;
            }
        }
    }

    public class MeshTcpTunnelStream {
        /// <summary>
        /// Numeric reasons for closing a TCP tunnel; the numbers are the values sent or stored, so
        /// existing ones must not change.
        /// </summary>
        public enum TcpDisconnectCodes
        {
            Unknown = 0,
            NoLeaderNodeFound = 1,
            TargetNodeNotFound = 2,
            TlsSecurityFailed = 3,
            RemoteDisconnect = 4,
            ExceptionError = 5,
            LeaderDisconnect = 6,
            ConsoleDisconnect = 7,
            BadCommand = 8,
            AuthFailed = 9,
            AuthRequired = 10,
            ForcedDisconnection = 11,
            DuplicateAgent = 12,
            MaxSocketsReached = 13,
            DataOverflow = 14,
            AutoClose = 15,
            AccessDenied = 16,
            HttpRequest = 17,
            LicenseLimit = 18,
            DirectConnectFail = 19,
            UnknownCommand = 20,
            Timeout = 21,
            PolicyNotAllowed = 22,
        }
    }
}
