/*
 * Builds, encrypts and parses routing cookies: a binary record holding a target node id, optional
 * IPv4 address, port, TLS/OOB option bits, issue time, username, hostname and optional
 * type-length-value extras. EncodeRoutingCookie serializes these fields and attaches a JwtKey
 * extra through LinkRoutingCookie_Token. EncodeRoutingCookieEx then encrypts the bytes with
 * AES-GCM under the string key and returns "MRC" plus URL-escaped base64. DecodeRoutingCookieEx
 * reverses that path, parses the version 1 or version 2 layout, applies an optional time window
 * and collects the extras. IsRoutingCookieValid then checks any linked access token. Decoding
 * turns any failure, including exceptions, into a null result.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Authentication;
using MeshInterface;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using Newtonsoft.Json;
using System.Linq;

namespace MeshServersCommon
{
    /// <summary>
    /// Routing Cookie, AES-GCM encrypted
    /// A routing cookie is represented by [version][nodeid][address][port][options][time][username][hostname][extras]
    ///   Version is 1 byte
    ///   NodeId is 32 bytes
    ///   IPV4 address is 4 bytes, present only in version 2
    ///   Port is 2 bytes in network order, options is 1 byte, time is 8 bytes of UTC ticks
    ///   username and hostname are plain text up to 250 bytes, each prefixed by its length
    ///   Whole thing is encrypted and encoded as "MRC" + base64
    /// </summary>
    public class RoutingCookie
    {
        /// <summary>
        /// One extra field, written as a type byte, a length byte and then the data, so data is
        /// limited to 250 bytes when encoded.
        /// </summary>
        public class RoutingCookieExtra
        {
            public RoutingCookieExtraTypes type;
            public byte[] data;

            public RoutingCookieExtra(RoutingCookieExtraTypes type, byte[] data)
            {
                this.type = type;
                this.data = data;
            }
        }
        /// <summary>
        /// Its name, not its number, is what is stored: ToString on an enum value yields
        /// "NOJwtKey", which marks a cookie made without an ajax cookie.
        /// </summary>
        public enum ExtraTypeState
        {
            NOJwtKey = -1
        }
        public enum RoutingCookieExtraTypes
        {
            Reserved = 0,       // This is reserved for extra fields that could be added in the future. This prevents parsers done in the past from thinking data is a valid extra.
            Tag = 1,            // Identifies this connection as a device mapping tag
            Username = 2,       // Username for routing server login, OBSOLETE
            Password = 3,       // Password for routing server, OBSOLETE
            Protocol = 4,        // Current user protocol
            JwtKey = 5       // JWT Key
        };

        public byte version;        // Version 1 is 32 byte fixed nodeid, version 2 adds a 4 byte IPv4 address.
        public String username;     // Extremely simple username
        public byte[] nodeid;       // MeshId byte swapped for Intel processors
        public IPAddress address;	// Target device address - Mesh, connector IP or null
        public ushort port;         // Target device port
        public bool tls;
        public bool oob;
        public String hostname;     // Server hostname
        public long ticks;          // UTC ticks
        public List<RoutingCookieExtra> extras;

        /// <summary>
        /// New cookies default to the version 1 layout; set version to 2 and give an IPv4 address
        /// to get the longer layout.
        /// </summary>
        public RoutingCookie()
        {
            version = 1;
        }

        public override String ToString() { return String.Format("{0}:{1}:{2}:{3}", version, username, hostname, port.ToString()); }

        /// <summary>
        /// Time is built from ticks without a DateTimeKind, so it prints the stored UTC value as
        /// is, next to the current UTC time for comparison.
        /// </summary>
        public String ToLongString() 
        {
            DateTime d1 = new DateTime(ticks);          // Time that we stored
            DateTime d2 = DateTime.UtcNow;              // Time that we will check
            StringBuilder r = new StringBuilder();
            r.AppendFormat("Version: {0}\r\n", version);
            r.AppendFormat("Username: {0}\r\n", username);
            r.AppendFormat("NodeId: {0}\r\n", MeshUtils.BytesToHex(nodeid));
            if (address != null) { r.AppendFormat("Address: {0}\r\n", address.ToString()); } else { r.AppendFormat("Address: NULL\r\n"); }
            r.AppendFormat("Port: {0}\r\n", port);
            r.AppendFormat("TLS: {0}\r\n", tls);
            r.AppendFormat("OOB: {0}\r\n", oob);
            r.AppendFormat("Hostname: {0}\r\n", hostname);
            r.AppendFormat("Time: {0}\r\n", d1.ToString());
            r.AppendFormat("Now: {0}\r\n", d2.ToString());
            return r.ToString(); 
        }

        /// <summary>
        /// Returns the first extra of the given type as UTF-8 text, or null when there are no
        /// extras or none match.
        /// </summary>
        public String GetExtraStr(RoutingCookieExtraTypes type)
        {
            if (extras == null) return null;
            foreach (RoutingCookieExtra r in extras)
            {
                if (r.type == type) { return Encoding.UTF8.GetString(r.data); }
            }
            return null;
        }

        /// <summary>
        /// Appends without checking for duplicates, so a second extra of the same type is kept but
        /// GetExtraStr still returns the first one.
        /// </summary>
        public void AddExtra(RoutingCookieExtraTypes type, String data)
        {
            if (extras == null) extras = new List<RoutingCookieExtra>();
            extras.Add(new RoutingCookieExtra(type, Encoding.UTF8.GetBytes(data)));
        }

        // Fully encode the routing cookie
        public static string EncodeRoutingCookie(string key, RoutingCookie cookie, string ajaxCookie = null)
        {
            // A null key, username, hostname or node id, or a node id that is not exactly 32
            // bytes, yields null instead of a cookie.
            if ((key == null) || (cookie.username == null) || (cookie.nodeid == null) || (cookie.nodeid.Length != 32) || (cookie.hostname == null)) { return null; }
            byte[] bytesUsername = Encoding.UTF8.GetBytes(cookie.username);
            byte[] bytesHostname = Encoding.UTF8.GetBytes(cookie.hostname);
            // Lengths are checked in UTF-8 bytes, not characters, because each is written behind a
            // single length byte.
            if ((bytesUsername.Length > 250) || (bytesHostname.Length > 250)) { return null; }
            // The cookie is stamped with the current time, not with the ticks field, so a decoded
            // cookie carries its own issue time.
            byte[] bytesTime = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            byte options = 0;    // Bit 0 set is TLS, bit 1 set is OOB connection only
            // With both tls and oob set, options becomes 1 + 2 = 3.
            if (cookie.tls) { options++; }
            if (cookie.oob) { options += 2; }

            // Serialize message
            BinaryWriter ms = MeshInterface.MeshUtils.GetBinaryWriter();
            // A version 2 cookie without an IPv4 address, or any other version, falls to the else
            // branch and returns null.
            if (cookie.version == 1) 
            {
                ms.Write((byte)1);
                ms.Write(cookie.nodeid, 0, 32);
            } 
            else if ((cookie.version == 2) && (cookie.address != null) && (cookie.address.AddressFamily == AddressFamily.InterNetwork)) 
            {
                ms.Write((byte)2);
                ms.Write(cookie.nodeid, 0, 32);
                ms.Write(cookie.address.GetAddressBytes(), 0, 4);
            } 
            else 
            {
                return null;
            }
            // The port is cast to short and written in network order, which is what the decoder's
            // NetworkToHostOrder call undoes.
            ms.Write(IPAddress.HostToNetworkOrder((short)cookie.port));
            ms.Write(options);
            ms.Write(bytesTime, 0, 8);
            ms.Write((byte)bytesUsername.Length);
            ms.Write(bytesUsername, 0, bytesUsername.Length);
            ms.Write((byte)bytesHostname.Length);
            ms.Write(bytesHostname, 0, bytesHostname.Length);

            // This adds a JwtKey extra to the caller's cookie object itself, so it is written with
            // the other extras below.
            LinkRoutingCookie_Token(ref cookie, ajaxCookie);

            // Add any extra fields at the end
            if (cookie.extras != null)
            {
                foreach (RoutingCookieExtra x in cookie.extras)
                {
                    // Extras with more than 250 bytes of data are skipped without notice; null
                    // data is written as a zero length.
                    if ((x.data == null) || (x.data.Length <= 250))
                    {
                        ms.Write((byte)x.type);
                        if (x.data == null) { ms.Write((byte)0); } else { ms.Write((byte)x.data.Length); }
                        if (x.data != null) { ms.Write(x.data, 0, x.data.Length); }
                    }
                }
            }

            // Only the bytes written so far are encrypted; the writer goes back to the shared pool
            // after its buffer is copied out.
            string result = EncodeRoutingCookieEx(key, ((MemoryStream)ms.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(ms);
            return result;
        }

        // Fully decode the routing cookie which was previously encoded
        public static RoutingCookie DecodeRoutingCookie(string key, string msg) { return DecodeRoutingCookieEx(key, msg, true); }



        // Fully decode the routing cookie which was previously encoded
        public static RoutingCookie DecodeRoutingCookieEx(string key, string msg, bool clockcheck)
        {
            // Null means a bad prefix, bad base64, too short a buffer or failed decryption.
            byte[] msgBytes = DecodeRoutingCookieEx(key, msg);
            if (msgBytes == null) return null;
            RoutingCookie c = new RoutingCookie();

            // Deserialize decrypted message
            int pos = 0;
            try
            {
                // Version 1 layout: version at 0, node id at 1 to 32, port at 33 to 34, options at
                // 35, ticks at 36 to 43, username length at 44 and username from 45. For username
                // "bob" and hostname "srv" the hostname length is at 48 and extras start at 46 + 3
                // + 3 = 52.
                if (msgBytes[0] == 1)
                {
                    // Version 1 cookie
                    c.version = 1;
                    c.nodeid = new byte[32];
                    Array.Copy(msgBytes, 1, c.nodeid, 0, 32);
                    // The two port bytes are read and then swapped from network to host order, so
                    // a port written by EncodeRoutingCookie comes back unchanged.
                    ushort cookieport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(msgBytes, 33));

                    // With a CIRA connection, the TLS ports are mapped to their insecure counterparts
                    if (MeshDatabase.IsCiraConnected(c.nodeid) && ((cookieport == 16993) || (cookieport == 16995)))
                    {
                        // For example, 16993 becomes 16992 and 16995 becomes 16994, and tls is
                        // then forced off whatever the option bit says.
                        c.port = (ushort)((cookieport == 16993) ? 16992 : 16994);
                        c.tls = false; // Default to insecure
                    }
                    else
                    {
                        c.port = (ushort)(cookieport);
                        c.tls = (msgBytes[35] & 1) != 0;
                    }

                    c.oob = (msgBytes[35] & 2) != 0;
                    c.ticks = BitConverter.ToInt64(msgBytes, 36);
                    byte[] bin = new byte[msgBytes[44]];
                    Array.Copy(msgBytes, 45, bin, 0, bin.Length);
                    c.username = Encoding.UTF8.GetString(bin);
                    byte[] bout = new byte[msgBytes[45 + bin.Length]];
                    Array.Copy(msgBytes, 46 + bin.Length, bout, 0, bout.Length);
                    c.hostname = Encoding.UTF8.GetString(bout);
                    pos = 46 + bin.Length + bout.Length;
                } else if (msgBytes[0] == 2)
                {
                    // Version 2 cookie
                    c.version = 2;
                    c.nodeid = new byte[32];
                    Array.Copy(msgBytes, 1, c.nodeid, 0, 32);
                    byte[] bip = new byte[4];
                    Array.Copy(msgBytes, 33, bip, 0, 4);
                    c.address = new IPAddress(bip);

                    ushort cookieport = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(msgBytes, 37));
                    c.port = (ushort)(cookieport);
                    c.tls = (msgBytes[39] & 1) != 0;
                    c.oob = (msgBytes[39] & 2) != 0;
                    c.ticks = BitConverter.ToInt64(msgBytes, 40);
                    byte[] bin = new byte[msgBytes[48]];
                    Array.Copy(msgBytes, 49, bin, 0, bin.Length);
                    c.username = Encoding.UTF8.GetString(bin);
                    byte[] bout = new byte[msgBytes[49 + bin.Length]];
                    Array.Copy(msgBytes, 50 + bin.Length, bout, 0, bout.Length);
                    c.hostname = Encoding.UTF8.GetString(bout);
                    pos = 50 + bin.Length + bout.Length;
                }
                // Accepts a cookie from 3 minutes in the future up to 60 minutes old. One issued
                // 61 minutes ago, or 4 minutes ahead of this clock, is rejected.
                if (clockcheck)
                {
                    DateTime d1 = new DateTime(c.ticks, DateTimeKind.Utc);          // Time that we stored
                    DateTime d2 = DateTime.UtcNow;              // Time that we will check
                    if ((d1 > (d2.AddMinutes(3))) || (d1.AddMinutes(60) < d2)) return null;     // Token is too soon or too long ago
                }

                // Decode any extra fields added at the end
                while (pos < (msgBytes.Length - 1))
                {
                    byte type = msgBytes[pos];
                    byte attributeLen = msgBytes[pos + 1];
                    if (msgBytes.Length >= (pos + 1 + attributeLen))
                    {
                        byte[] val = new byte[attributeLen];
                        Array.Copy(msgBytes, pos + 2, val, 0, attributeLen);
                        // Unknown type bytes are still cast and kept, so callers must match on
                        // type rather than assume every value is named.
                        RoutingCookieExtra x = new RoutingCookieExtra((RoutingCookieExtraTypes)type, val);
                        if (c.extras == null) { c.extras = new List<RoutingCookieExtra>(); }
                        c.extras.Add(x);
                        pos += (2 + attributeLen);
                    }
                    else break;
                }
                
                // A cookie that parsed well can still be rejected here when its linked access
                // token fails the check; that rejection is audited under the cookie's username.
                if (!IsRoutingCookieValid(c))
                {
                    EmaAuditLogger auditLogger = new EmaAuditLogger();
                    string _event = "Bearer token is no longer valid";
                    auditLogger.LogAudit(new EmaAuditLogEntry()
                    {
                        Source = MeshDatabase.LogEventSource.Unknown,
                        Action = MeshDatabase.LogEventAction.DecodeRoutingCookie,
                        Uri = null,
                        ResourceType = MeshDatabase.LogResourceType.ROUTING_COOKIE,
                        CallerName = c.username,
                        CallerIpAddress = null,
                        Event = _event,
                        CallerUserAgent = null
                    });
                    return null;
                }

                return c;
            }
            catch (Exception)
            {
                // Any exception is a general failure
                return null;
            }
        }

        // String encoding routing cookie for browser cookie. No username dependency
        private static string EncodeRoutingCookieEx(string key, byte[] msg) 
        {
            // Produces the form DecodeRoutingCookieEx(string, string) expects: the "MRC" prefix
            // followed by URL-escaped base64 of the ciphertext.
            if ((key == null) || (msg == null)) return null;
            
            byte[] encmsg = EncryptMessage(key, msg);

            if (encmsg == null) return null;
            return "MRC" + MeshUtils.UrlEscapeBase64(Convert.ToBase64String(encmsg));
        }

        private static byte[] DecodeRoutingCookieEx(string key, string msg)
        {
            // Anything shorter than 5 characters or not starting with "MRC" is refused before any
            // decoding work is done.
            if ((msg == null) || (msg.Length < 5) || msg.StartsWith("MRC") == false) return null;

            try
            {
                msg = MeshUtils.UrlUnEscapeBase64(msg);

                byte[] binarymsg = null;
                // The first three characters are the "MRC" prefix, so base64 decoding starts after
                // them; a failure is logged and falls through to the null check.
                try { binarymsg = Convert.FromBase64String(msg.Substring(3)); } 
                catch (Exception ex) { MeshLogger.Log(MeshLogger.Message.Exception, "Unable to decode Routing Cookie", "", "", 1, ex); }
                // Buffers under 20 bytes are refused before decryption is attempted.
                if (binarymsg == null || binarymsg.Length < 20) return null;

                return DecryptMessage(key, binarymsg);
            }
            catch (Exception)
            {
            }
            return null;
        }

        // Encrypt a message using a key
        public static byte[] EncryptMessage(string key, byte[] msg)
        {
            // The key string is passed straight to AesGcmEncryption; any key derivation and nonce
            // handling happen there.
            if ((key == null) || (msg == null)) return null;
            IAesGcmEncryption gcm = new AesGcmEncryption();
            return gcm.Encrypt(msg, key);
        }

        // Decrypt a message using a key
        public static byte[] DecryptMessage(string key, byte[] msg)
        {
            IAesGcmEncryption gcm = new AesGcmEncryption();
            return gcm.Decrypt(msg, key);
        }

        /// <summary>
        /// With no ajax cookie the stored value is the text "NOJwtKey"; otherwise it is the numeric
        /// Jwtkey of the user token found for that ajax cookie.
        /// </summary>
        public static void LinkRoutingCookie_Token(ref RoutingCookie cookie, string ajaxCookie)
        {
            string jwtKey = RoutingCookie.ExtraTypeState.NOJwtKey.ToString();
            if (!string.IsNullOrEmpty(ajaxCookie))
            {
                jwtKey = AccessTokenRepository.GetUserTokenByAjaxCookie(ajaxCookie).Jwtkey.ToString();
            }
            cookie.AddExtra(RoutingCookie.RoutingCookieExtraTypes.JwtKey, jwtKey);
        }

        /// <summary>
        /// True when there is no JwtKey extra, when it holds "NOJwtKey", or when the stored numeric
        /// key leads to a token that passes CheckValidUserToken. A non-numeric key or a failed
        /// lookup throws and returns false.
        /// </summary>
        public static bool IsRoutingCookieValid(RoutingCookie cookie)
        {
            try
            {
                string jwtKey = cookie.GetExtraStr(RoutingCookie.RoutingCookieExtraTypes.JwtKey);
                if (!string.IsNullOrEmpty(jwtKey))
                {
                    if (!jwtKey.Equals(RoutingCookie.ExtraTypeState.NOJwtKey.ToString()))
                    {
                        var userToken = AccessTokenRepository.GetUserTokenByKey(Convert.ToInt32(jwtKey));
                        if (!AccessTokenRepository.CheckValidUserToken(userToken))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
