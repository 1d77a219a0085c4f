/*
 * Static helpers for the mesh agent: password encryption and decryption through AesGcmEncryption,
 * hex encoding and decoding, ME firmware version checks, and a pool of reusable BinaryWriters. The
 * firmware checks take either a v-prefixed version string or the packed version from a
 * NodeInfoBlock. They report false when the firmware falls in a rejected range or below a minimum.
 * GetBinaryWriter and RecycleBinaryWriter share one concurrent stack: callers take a writer, use
 * it, then hand it back, which empties its stream for the next taker.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using MeshServersCommon.code;
using MeshInterface;

namespace TaldaVel.MeshAgent
{
    public sealed class MeshUtils
    {
        public static RNGCryptoServiceProvider CryptoRandom = new RNGCryptoServiceProvider();
        /// <summary>
        /// Maps a value from 0 to 15 to its uppercase hex digit.
        /// </summary>
        private static char[] hexlookup = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        // Encrypt a string using the REST API AES-GCM key
        public static string EncryptPassword(string value)
        {
            // Calls Encrypt through the IAesGcmEncryption interface with the shared key and a null
            // third argument; DecryptPassword passes the same key and null.
            return ((IAesGcmEncryption)(new AesGcmEncryption()))
                .Encrypt(value, AesGcmKey.Key.gcmkey, null);
        }

        // Decrypt a string using the REST API AES-GCM key
        public static string DecryptPassword(string value)
        {
            return ((IAesGcmEncryption)(new AesGcmEncryption()))
                .Decrypt(value, AesGcmKey.Key.gcmkey, null);
        }

        // Convert a byte array into a string of HEX upper-case characters.
        public static string BytesToHex(byte[] data)
        {
            // The output has two characters per byte. An empty array gives an empty string, and a
            // null array throws on data.Length. Example: { 0x3C, 0x0A } gives 3C0A, since 0x3C /
            // 16 = 3 and 0x3C % 16 = 12, which is C.
            int i = 0, ptr = 0, dataLen = data.Length;
            char[] tmp = new char[dataLen * 2];
            while (i < dataLen)
            {
                byte b = data[i++];
                tmp[ptr++] = hexlookup[b / 16]; // Left hex char
                tmp[ptr++] = hexlookup[b % 16]; // Right hex char
            }
            return new string(tmp, 0, tmp.Length);
        }

        // Convert a HEX string into a byte array
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null) { return null; }
            // Upper-casing lets a to f match the A to F branch.
            hex = hex.ToUpper();
            bool idle = true;
            byte b = 0;
            System.Collections.ArrayList r = new System.Collections.ArrayList();
            foreach (char c in hex)
            {
                // Any other character, such as a space, colon or dash, is skipped, so 3C:0A and
                // 3c0a both give { 0x3C, 0x0A }.
                if ((c >= '0') && (c <= '9')) { b += (byte)(c - '0'); }
                else if ((c >= 'A') && (c <= 'F')) { b += (byte)(c - 'A' + 10); }
                else continue;
                // Each first digit of a pair is shifted into the high half; the next digit adds
                // the low half and emits the byte. For A then B: b = 10, shifted to 160, plus 11
                // gives 171 (0xAB). A final unpaired digit is dropped.
                if (idle) { b <<= 4; idle = false; }
                else { r.Add(b); b = 0; idle = true; }
            }
            return (byte[])r.ToArray(typeof(byte));
        }
        
        /// <summary>
        /// Returns false only when MeInfo is present, its packed version lies between 0x00060000
        /// and 0x000B07FF inclusive, and the build is below 3000. Any exception, including one from
        /// a null nodeInfo, leaves the result true.
        /// </summary>
        public static bool CheckIntelFWValid(MeshInterface.NodeInfoBlock nodeInfo)
        {
            bool intelFWCheckRes = true;
            
            try
            {
                //11.0.0.1000 => 000B0000 03E8  
                //32.7.19.2222 => 00200713 08AE
                if ((nodeInfo.MeInfo != null) && (nodeInfo.MeInfo.Version >= 0x00060000) && (nodeInfo.MeInfo.Version <= 0x000B07FF) &&
                    nodeInfo.MeInfo.FwBuildNumber < 3000)
                {
                    intelFWCheckRes = false;
                }
            }
            catch (Exception)
            {
            }

            return intelFWCheckRes;
        }
        
        
        public static bool CheckIntelFWValid(string strMEVersion, int iMEFWBuildNumber)
        {
            bool intelFWCheckRes = true;
            
            try
            {
                // Only a v or V prefix followed by exactly three dotted numbers is checked. Any
                // other shape, such as a four-part string, returns true.
                if (!string.IsNullOrEmpty(strMEVersion) && strMEVersion.Length > 1 && (strMEVersion[0] == 'v' || strMEVersion[0] == 'V'))
                {
                    string[] toks = strMEVersion.Substring(1).Split('.');
                    if (toks.Length == 3)
                    {
                        uint v1 = Convert.ToUInt32(toks[0]);
                        uint v2 = Convert.ToUInt32(toks[1]);
                        uint v3 = Convert.ToUInt32(toks[2]);
                        // Packs major, minor and patch one byte apart. v6.0.0 gives 0x00060000,
                        // the lower bound, so with build 2999 the result is false. v11.8.0 gives
                        // 0x000B0800, above 0x000B07FF, so it passes. Non-numeric tokens throw,
                        // are caught, and leave the result true.
                        uint version = (v1 << 16) + (v2 << 8) + v3;
                       
                        //11.0.0.1000 => 000B0000 03E8
                        //32.7.19.2222 => 00200713 08AE
                        if (version >= 0x00060000 && version <= 0x000B07FF && iMEFWBuildNumber < 3000)
                        {
                            intelFWCheckRes = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return intelFWCheckRes;
        }
        
        
        //Firmware minimum versions: 12.0.70.1607 for firmware 12.0 and 14.0.45.1341 for firmware 14.0.
        public static bool TryIsIntelFirmwareValidForUsbrCira(string strMeVersion)
        {
            // Only 12.0.x.x and 14.0.x.x versions are compared against a minimum; every other
            // well-formed, v-prefixed, four-part version returns true.
            Version intel12MinimumVersion = new Version(12, 0, 70, 1607);
            Version intel14MinimumVersion = new Version(14, 0, 45, 1341);
            
            if (string.IsNullOrWhiteSpace(strMeVersion))
            {
                return false;
            }

            if (strMeVersion.Length <= 1)
            {
                return false;
            }

            // Anything not starting with v or V is treated as invalid.
            if ((strMeVersion[0] != 'v') && (strMeVersion[0] != 'V'))
            {
                return false;
            }

            try
            {
                // Both the Version parse and the exact four-part check apply, because Version
                // alone also accepts two or three parts. Example: v12.0.65.1000 is below
                // 12.0.70.1607 and returns false, while v12.0.70.1607 equals the minimum and
                // returns true.
                Version meVersion = new Version(strMeVersion.Substring(1));
                string[] versionNumbers = strMeVersion.Substring(1).Split('.');

                if (versionNumbers.Length != 4)
                {
                    return false;
                }

                uint majorVersion = Convert.ToUInt32(versionNumbers[0]);
                uint minorVersion = Convert.ToUInt32(versionNumbers[1]);

                if (majorVersion == 12 && minorVersion == 0 && meVersion.CompareTo(intel12MinimumVersion) < 0)
                {
                    return false;
                }

                if (majorVersion == 14 && minorVersion == 0 && meVersion.CompareTo(intel14MinimumVersion) < 0)
                {
                    return false;
                }
            }

            catch (Exception)
            {
                //Invalid version string.
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Reuses a pooled writer when one is available. Otherwise it creates one over a
        /// MemoryStream with 32000 bytes of initial capacity and UTF-8 string encoding.
        /// </summary>
        public static BinaryWriter GetBinaryWriter()
        {
            BinaryWriter writer;
            if (BinaryWriterRecycleList.TryPop(out writer)) return writer;
            return new BinaryWriter(new MemoryStream(32000), Encoding.UTF8); // Use UTF-8
        }

        /// <summary>
        /// Truncates the stream to zero so the next taker starts empty. The cast needs a writer
        /// over a MemoryStream, as GetBinaryWriter makes. The caller must stop using the writer
        /// after this call, since another caller may pop it.
        /// </summary>
        public static void RecycleBinaryWriter(BinaryWriter obj)
        {
            ((MemoryStream)obj.BaseStream).SetLength(0);
            BinaryWriterRecycleList.Push(obj);
        }


        // This stack holds all the spare binary writers
        private static System.Collections.Concurrent.ConcurrentStack<BinaryWriter> BinaryWriterRecycleList = new System.Collections.Concurrent.ConcurrentStack<BinaryWriter>();
    }
}
