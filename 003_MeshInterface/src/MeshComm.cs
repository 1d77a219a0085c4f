/*
 * Parses binary mesh messages into TargetInformation records that describe remote nodes. Each
 * message opens with a 4-byte header whose first two bytes hold a big-endian command number.
 * Command 31 carries one node, and command 6 carries a length-bounded list of nodes in a slightly
 * different record layout. Multi-byte counters are read big-endian, and any short, unknown or
 * out-of-range input makes the parser return null instead of throwing.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Authentication;
using LinkTrak;
using PowerState = LinkTrak.PowerState;

namespace MeshInterface
{
	/// <summary>
	/// MeshComm
	/// </summary>
	public class MeshComm
	{
		/// <summary>
		/// TargetInformation
		/// </summary>
		public class TargetInformation
        {
			/// <summary>
			/// Hex text of the 32-byte node id.
			/// </summary>
			public string targetnode;
            public IPAddress addr;
            public ConnectionState state;
            public PowerState power;
            /// <summary>
            /// Time of last contact in UTC, derived from a count of seconds ago.
            /// </summary>
            public DateTime lastcontact;
            /// <summary>
            /// The parsers in this class leave cluster and cookie unset.
            /// </summary>
            public byte[] cluster;
            public byte[] cookie;
        }
        /// <summary>
        /// UnserializeTarget
        /// </summary>
        public static TargetInformation UnserializeTarget(byte[] data, int offset)
        {
			// Requires at least the 4-byte header; header bytes 2 and 3 are not read here.
			if (data == null || offset < 0 || data.Length - offset < 4) return null;
			short cmd = IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(data, offset));
			if (cmd != 31) return null;
			offset += 4;
			// After the header comes a 32-byte id, a state byte, a power byte, a 4-byte big-endian
			// count of seconds since last contact, an address length byte and then the address, so
			// the record is at least 39 bytes.
			if (data.Length - offset < 32 + 2 + 4 + 1) return null; // Not enough data, discard.
            TargetInformation t = new TargetInformation();
            byte[] guid = new byte[32];
            Array.Copy(data, offset, guid, 0, 32);
			t.targetnode = MeshUtils.BytesToHex(guid);
            t.state = (ConnectionState)data[offset + 32];
            t.power = (PowerState)data[offset + 32 + 1];
            int lastconnecttime = BitConverter.ToInt32(data, offset + 32 + 2);
			lastconnecttime = IPAddress.NetworkToHostOrder(lastconnecttime);
            // For example, a count of 90 sets lastcontact to 90 seconds before the current UTC
            // time.
            t.lastcontact = DateTime.UtcNow.AddSeconds(-lastconnecttime);
            byte addrlen = data[offset + 32 + 2 + 4];
            if (data.Length - (offset + 32 + 2 + 4 + 1) < addrlen) return null; // Not enough data, discard.
            byte[] addrdata;
            // The address length selects the form. 0 means no address, 4 is IPv4, 16 is IPv6, and
            // 20 is an IPv6 address followed by a 4-byte scope id read in host byte order. Any
            // other length rejects the record.
            switch (addrlen)
            {
                case 0: // Disconnected
                    t.addr = null;
                    break;
                case 4: // IPv4
                    addrdata = new byte[4];
                    Array.Copy(data, offset + 32 + 2 + 4 + 1, addrdata, 0, 4);
                    t.addr = new IPAddress(addrdata);
                    break;
                case 16: // IPv6
                    addrdata = new byte[16];
                    Array.Copy(data, offset + 32 + 2 + 4 + 1, addrdata, 0, 16);
                    t.addr = new IPAddress(addrdata);
                    break;
                case 20: // IPv6 local with scope
                    addrdata = new byte[16];
                    Array.Copy(data, offset + 32 + 2 + 4 + 1, addrdata, 0, 16);
                    UInt32 scope = BitConverter.ToUInt32(data, offset + 32 + 2 + 4 + 1 + 16);
                    t.addr = new IPAddress(addrdata, scope);
                    break;
                default:
                    // Unknown address type
                    return null;
            }
            return t;
        }

        /// <summary>
        /// UnserializeTargets
        /// </summary>
        public static TargetInformation[] UnserializeTargets(byte[] data, int offset)
        {
            ArrayList r = new ArrayList();
			// The header holds command 6 and a big-endian 16-bit length that counts the whole
			// message, header included.
			if (data == null || offset < 0 || data.Length - offset < 4) return null;
			short cmd = IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(data, offset));
			int len = IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(data, offset + 2));
			if (cmd != 6) return null;
            if (len > data.Length - offset) return null; // Not enough data, discard.

            // endOfData holds the message start, and the loop runs until offset reaches start +
            // len. For example, two IPv4 records of 47 bytes each give len = 4 + 94 = 98.
            int endOfData = offset;
			offset += 4;
            // Any bad record returns null for the whole message, never a partial list. A
            // header-only message with len 4 yields an empty array.
            while (offset < (endOfData + len))
            {
                // Decode the commands
                if (data.Length - offset < 43) return null; // Data not long enough, ignore
                // Each record is 43 bytes plus the address. It holds a 32-byte id, four bytes that
                // are not read, state at 36, power at 37, seconds at 38, address length at 42 and
                // the address from 43.
                TargetInformation ti = new TargetInformation();
                byte[] guid = new byte[32];
                Array.Copy(data, offset, guid, 0, 32);
				ti.targetnode = MeshUtils.BytesToHex(guid);
                ti.state = (ConnectionState)data[offset + 36];
                ti.power = (PowerState)data[offset + 37];
                // A state or power value above 10 rejects the whole message.
                if ((int)ti.state > 10 || (int)ti.power > 10) return null; //Invalid message
                int lastconnecttime;
                try
                {
                    lastconnecttime = BitConverter.ToInt32(data, offset + 38);
                }
                catch (Exception)
                {
                    return null; // Data not long enough, ignore
                }
                lastconnecttime = IPAddress.NetworkToHostOrder(lastconnecttime);
				ti.lastcontact = DateTime.UtcNow.AddSeconds(-lastconnecttime);
                byte addrlen = data[offset + 42];
                if (data.Length - (offset + 43) < addrlen) return null; // Data not long enough, ignore
                byte[] addrdata;
                switch (addrlen)
                {
                    case 0: // Disconnected
                        ti.addr = null;
                        break;
                    case 4: // IPv4
						addrdata = new byte[4];
						Array.Copy(data, offset + 43, addrdata, 0, 4);
						ti.addr = new IPAddress(addrdata);
                        break;
                    case 16: // IPv6
                        addrdata = new byte[16];
                        Array.Copy(data, offset + 43, addrdata, 0, 16);
                        ti.addr = new IPAddress(addrdata);
                        break;
                    case 20: // IPv6 local with scope
                        addrdata = new byte[16];
                        Array.Copy(data, offset + 43, addrdata, 0, 16);
                        UInt32 scope = BitConverter.ToUInt32(data, offset + 43 + 16);
                        ti.addr = new IPAddress(addrdata, scope);
                        break;
                    default:
                        // Unknown address type
                        return null;
                }
                // Only nodes seen less than 2000 seconds ago are kept. Older records are still
                // parsed and then skipped over.
                if (lastconnecttime < 2000) r.Add(ti);
                offset += 43 + addrlen;
            }
            return (TargetInformation[])r.ToArray(typeof(TargetInformation));
		}
    }
}
