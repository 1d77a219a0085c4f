/*
 * Provides shared static helpers: cryptographically random values; CMS signing, verifying and
 * encrypting; hex and Base64 text conversion; certificate naming and key hashing; a length walk
 * over packed protocol blocks; object pools; IPv4 subnet arithmetic; and user name checks. The
 * random helpers share one CryptoRandom instance, and SignMsg uses RandomStringGenerator and
 * CertificateOperation only on its fallback path. Each Get method hands out a pooled object, which
 * its matching Recycle method clears and pushes back onto the same static stack. The net-bit mask
 * builder calls the host-bit one, and IsInSameSubnet compares two GetNetworkAddress results.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Authentication;
using System.Collections.Concurrent;
using MeshInterface.code.RandomString;
using MeshInterface.code.Certificate;

namespace MeshInterface
{
    public class MeshUtils
    {
        /// <summary>
        /// One static instance serves every random helper in this class.
        /// </summary>
        public static RNGCryptoServiceProvider CryptoRandom = new RNGCryptoServiceProvider();

        public static long GetRandomLong()
        {
            byte[] randomBytes = new byte[8];
            CryptoRandom.GetBytes(randomBytes); // use CryptoRand instead of Random as it's a concurrent instance
            // All eight bytes are random, including the sign bit, so the result spans the whole
            // long range and is negative about half the time.
            return BitConverter.ToInt64(randomBytes, 0);
        }

        public static byte[] GetRandomBytes(int len)
        {
            // A len of 0 returns an empty array. A negative len throws OverflowException when the
            // array is allocated.
            byte[] randomBytes = new byte[len];
            CryptoRandom.GetBytes(randomBytes); // use CryptoRand instead of Random as it's a concurrent instance
            return randomBytes;
        }

        // ~~~ TLS Negotiation ~~~
        // stop supporting TLS 1.0 and 1.1 (obsolete)
        // set supported for TLS_1.2 & 1.3
        public static SecurityProtocolType GetSupportedSecurityProtocolType(bool forInternalServers = false)
        {
#pragma warning disable 618
            // Both TLS helpers return the same fixed pair of versions. SecurityProtocolType is the
            // type ServicePointManager.SecurityProtocol takes, and SslProtocols is the type
            // SslStream authentication takes.
            return SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
#pragma warning restore 618
        }
        public static SslProtocols GetSupportedSslProtocolType(bool forInternalServers = false)
        {
#pragma warning disable 618
            return SslProtocols.Tls12 | SslProtocols.Tls13;
#pragma warning restore 618
        }

        /// <summary>
        /// Sign using CMS (PKCS#7)
        /// </summary>
        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            // signerCert must carry a private key this process can sign with. A null certificate
            // fails here, before any CMS object is built.
            if (signerCert == null)
            {
                throw new ArgumentNullException("signerCert");
            }
            ContentInfo contentInfo = new ContentInfo(msg);
            // Built with the content attached, not detached, so the encoded output carries the
            // message and VerifyMsg can return it.
            SignedCms signedCms = new SignedCms(contentInfo);
            CmsSigner cmsSigner = new CmsSigner(signerCert)
            {
                DigestAlgorithm = new Oid("SHA512"),
                                                    // if set to EndCertOnly, to verify we'll have to locate the chain to validate against.
                                                    // with Omit the API also will not validate that the server cert is rooted to a CA.
                IncludeOption = X509IncludeOption.EndCertOnly
            };

            try
            {
                // Passing true signs silently, with no prompt. If the key cannot be used, the
                // CryptographicException is swallowed and control falls through to the
                // exportable-copy path below.
                signedCms.ComputeSignature(cmsSigner, true);
                return signedCms.Encode();
            }
            catch (CryptographicException)
            {
            }

            // resort to use temporary keys since we cannot sign by ourselves due to CSP private key inaccessibility
            RandomStringGenerator gen = new RandomStringGenerator();
            // This password is used only for the export and re-import on the next line and is not
            // stored.
            string nonExportablePass = gen.GenerateRandomString(20);
            // Round-trips the certificate and its private key through PFX bytes with Exportable
            // storage, producing a separate copy whose key this process can use. The try block
            // below has not started yet, so an exception here leaves nothing to clean up.
            X509Certificate2 exportableCert = new X509Certificate2(signerCert.Export(X509ContentType.Pfx, nonExportablePass), nonExportablePass, X509KeyStorageFlags.Exportable);

            try
            {
                // resign
                cmsSigner = new CmsSigner(exportableCert)
                {
                    DigestAlgorithm = new Oid("SHA512"),
                    // if set to EndCertOnly, to verify we'll have to locate the chain to validate against.
                    // with Omit the API also will not validate that the server cert is rooted to a CA.
                    IncludeOption = X509IncludeOption.EndCertOnly
                };

                // The same SignedCms is signed again with the copy. A CryptographicException here
                // is not caught; it reaches the caller after the finally block runs.
                signedCms.ComputeSignature(cmsSigner, true);
                return signedCms.Encode();
            }
            finally
            {
                // The finally block runs on success and on failure, so the temporary copy's key is
                // cleared and the copy disposed either way.
                ICertificateOperation CertificateOperation = new CertificateOperation();
                CertificateOperation.CleanUpPrivateKeyAndDisposeCert(exportableCert);
            }
        }

        /// <summary>
        /// Verify the PKCS#7 msg
        /// </summary>
        public static bool VerifyMsg(byte[] encodedSignedCms, out byte[] origMsg, out X509Certificate2 cert)
        {
            SignedCms signedCms = new SignedCms();
            try
            {
                // Malformed input or a non-matching signature throws CryptographicException, which
                // yields false with both out values null. With true, CheckSignature checks the
                // signature against the signer certificate without building a certificate chain.
                signedCms.Decode(encodedSignedCms);
                signedCms.CheckSignature(true);
            }
            catch (CryptographicException)
            {
                origMsg = null;
                cert = null;
                return false;
            }

            // These are the original message bytes, because SignMsg embeds the content.
            origMsg = signedCms.ContentInfo.Content;
            // Take the certificate that CheckSignature matched to the signer, not whichever
            // certificate happens to be embedded first.
            cert = signedCms.SignerInfos[0].Certificate;
            return true;
        }

        /// <summary>
        /// encrypt the msg using CMS (PKCS#7)
        /// </summary>
        public static byte[] EncryptMsg(byte[] msg, X509Certificate2 recipientCert)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo);
            CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipientCert);
            // The recipient is identified by issuer and serial number, so only the holder of the
            // matching private key can decrypt the encoded envelope.
            envelopedCms.Encrypt(recipient);
            return envelopedCms.Encode();
        }

        public static string BytesToHex(byte[] data)
        {
            if (data == null)
            {
                return "";
            }
            int inPos = 0;
            int outPos = 0;
            int end = data.Length;
            // Each byte becomes two characters, high nibble first. For 0xAB (171): 171 / 16 = 10
            // gives 'A', and 171 % 16 = 11 gives 'B'. Both null and empty input give an empty
            // string.
            char[] chars = new char[end * 2];
            while (inPos < end)
            {
                byte value = data[inPos++];
                chars[outPos++] = hexlookup[(int)(value / 16)];
                chars[outPos++] = hexlookup[(int)(value % 16)];
            }
            return new string(chars, 0, chars.Length);
        }

        public static string BytesToHex(byte[] data, int off, int len)
        {
            if (data == null)
            {
                return "";
            }
            int inPos = off;
            int outPos = 0;
            // Converts data[off] through data[off + len - 1]. An index past the array throws
            // IndexOutOfRangeException, and a negative len throws OverflowException on allocation.
            int end = off + len;
            char[] chars = new char[len * 2];
            while (inPos < end)
            {
                byte value = data[inPos++];
                chars[outPos++] = hexlookup[(int)(value / 16)];
                chars[outPos++] = hexlookup[(int)(value % 16)];
            }
            return new string(chars, 0, chars.Length);
        }

        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
            {
                return null;
            }
            // Uppercasing lets 'a' to 'f' count as digits, so input is case-insensitive.
            hex = hex.ToUpper();
            bool highNibble = true;
            byte current = 0;
            ArrayList bytes = new ArrayList();
            foreach (char c in hex)
            {
                if (c >= '0' && c <= '9')
                {
                    current += (byte)((int)c - 48);
                }
                else if (c >= 'A' && c <= 'F')
                {
                    current += (byte)((int)c - 65 + 10);
                }
                else
                {
                    // Non-hex characters are skipped without breaking nibble pairing, so "AB:CD"
                    // and "AB CD" both give {0xAB, 0xCD}.
                    continue;
                }
                if (highNibble)
                {
                    // For "1F": '1' gives 1, which is shifted to 16 here. 'F' then adds 15 for 31
                    // = 0x1F, and the byte is stored on that second digit.
                    current *= 16;
                    highNibble = false;
                }
                else
                {
                    bytes.Add(current);
                    current = 0;
                    highNibble = true;
                }
            }
            // A trailing unpaired digit is dropped, so "ABC" gives {0xAB}. An empty string gives
            // an empty array.
            return (byte[])bytes.ToArray(typeof(byte));
        }

        /// <summary>
        /// Get CN or O field from the call X509Name
        /// </summary>
        private static string GetCertificateString(String certDataStr)
        {
            // preference for CN over O
            string certStr = "";
            // CN takes precedence over O. "CN=Host, O=Org" gives "Host", the text up to the first
            // comma. A comma at index 0 is not cut, so the whole remainder is returned.
            int i = certDataStr.IndexOf("CN=");
            if (i >= 0)
            {
                certStr = certDataStr.Substring(i + 3);
                i = certStr.IndexOf(",");
                if (i > 0) certStr = certStr.Substring(0, i);
                return certStr;
            }
            if ((i = certDataStr.IndexOf("O=")) >= 0)
            {
                certStr = certDataStr.Substring(i + 2);
                // A quoted O value is taken up to the closing quote, so commas inside survive:
                // O="A, B", C=US gives "A, B".
                if (certStr[0] == '"')
                {
                    certStr = certStr.Substring(1);
                    int j = certStr.IndexOf("\"");
                    if (j >= 0) certStr = certStr.Substring(0, j);
                }
                else
                {
                    i = certStr.IndexOf(",");
                    if (i > 0) certStr = certStr.Substring(0, i);
                }
                return certStr;
            }
            return "Unknown";
        }

        public static string GetCertificateString(X509Certificate2 cert)
        {
            return GetCertificateString(cert.Subject);
        }

        public static byte[] GetKeyHash(X509Certificate2 cert)
        {
            using (var sha256 = new SHA256Managed())
            {
                // Hashes only the public key bytes, giving a 32-byte value that is the same for
                // any certificate carrying that key.
                return sha256.ComputeHash(cert.GetPublicKey());
            }
        }

        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            // Two nulls count as equal and one null as unequal. The loop stops at the first
            // differing byte.
            if (a1 == null && a2 == null) return true;
            if (a1 == null || a2 == null || (a1.Length != a2.Length)) return false;
            for (int i = 0; i < a1.Length; i++) if (a1[i] != a2[i]) return false;
            return true;
        }

        public static string FilterStr(string s)
        {
            if (s == null) return null;
            // Trimming happens before the "..." test, so "Intel(R) Core...  " followed by a NUL
            // becomes "Intel® Core…".
            if (s.IndexOf('\0') >= 0) { s = s.Substring(0, s.IndexOf('\0')); }
            s = s.Replace("(R)", "®").Replace("(C)", "©").Trim();
            if (s.EndsWith("...")) s = s.Substring(0, s.Length - 3) + "…";
            return s;
        }

        public static string GetKiloShortString(ulong m)
        {
            // Each step divides by 1024 with truncation and keeps the unit until the value reaches
            // 2048. So 3000 gives "2K". For 5000000: 5000000 / 1024 = 4882, which is still 2048 or
            // more, and 4882 / 1024 = 4, giving "4M".
            if (m < 2048)
            {
                return string.Format("{0}b", m);
            }
            m /= 1024;
            if (m < 2048)
            {
                return string.Format("{0}K", m);
            }
            m /= 1024;
            if (m < 2048)
            {
                return string.Format("{0}M", m);
            }
            m /= 1024;
            if (m < 2048)
            {
                return string.Format("{0}G", m);
            }
            m /= 1024;
            // Anything past the G step stays in T, however large.
            return string.Format("{0}T", m);
        }

        //swap “+“ -> “@”, and “/” -> “$“
        public static string UrlEscapeBase64(string base64str)
        {
            // '@' and '$' never occur in standard Base64, so UrlUnEscapeBase64 restores the exact
            // original. '=' padding is left as is. A null string throws NullReferenceException.
            char[] c = base64str.ToCharArray();
            for (int ii = 0; ii < c.Length; ii++)
            {
                switch (c[ii])
                {
                    case '+': c[ii] = '@'; break;
                    case '/': c[ii] = '$'; break;
                }
            }
            return new string(c);
        }

        public static string UrlUnEscapeBase64(string base64str)
        {
            char[] c = base64str.ToCharArray();
            for (int ii = 0; ii < c.Length; ii++)
            {
                switch (c[ii])
                {
                    case '$': c[ii] = '/'; break;
                    case '@': c[ii] = '+'; break;
                }
            }
            return new string(c);
        }

        // byte[] len at least 4 bytes long or error
        // read through all of the messages in the packets to check that they all have reasonable lengths
        // and that the lengths equal the lengths for the data we read from the socket
        // No checking is done here to see if they are otherwise well-formed.
        public static bool CheckMeshMessageFormat(byte[] data, int off, int len)
        {
            // Bytes 2 and 3 of each block's 4-byte header hold the block's total length, header
            // included. The loop hops from block to block starting at off and succeeds only when
            // the hops use up exactly len bytes.
            if ((data == null) || ((data.Length - off) < 4) || (len < 4)) return false;
            int len_accum = off;
            while (true)
            {
                // With len 10, blocks of length 4 and 6 end exactly at 10 and give true. Lengths 4
                // and 8 leave 10 - 12 = -2, which is below 4, so the result is false.
                if ((len - (len_accum - off)) == 0) return true;
                if ((len - (len_accum - off)) < 4) return false;
                // BitConverter reads in host order and NetworkToHostOrder swaps on little-endian
                // hosts, so the pair always decodes as big-endian.
                ushort pktlen = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(data, len_accum + 2));
                // Rejecting lengths under 4 makes every hop advance, so the loop cannot spin. The
                // bound is the whole array, not off + len.
                if ((pktlen < 4) || ((len_accum + pktlen) > data.Length)) return false;
                len_accum = len_accum + pktlen;
            }
        }



        // objectPools for Memory and BinWriter - often used - alloc'ing this lot over and over chews up cpu
        private static ConcurrentStack<BinaryWriter> BinaryWriterRecycleList = new ConcurrentStack<BinaryWriter>();
        /// <summary>
        /// The stacks are thread-safe and unbounded, so each pool grows to the largest number of
        /// objects recycled at once.
        /// </summary>
        private static ConcurrentStack<MemoryStream> MemoryStreamRecycleList = new ConcurrentStack<MemoryStream>();
        private static ConcurrentStack<StringBuilder> StringBuilderRecycleList = new ConcurrentStack<StringBuilder>();
        private static ConcurrentStack<byte[]> ByteArrayRecycleList = new ConcurrentStack<byte[]>();

        public static BinaryWriter GetBinaryWriter()
        {
            // A recycled writer comes back with its stream emptied. A new one starts with 32000
            // bytes of capacity and writes strings as UTF-8.
            if (BinaryWriterRecycleList.TryPop(out BinaryWriter bs))
            {
                return bs;
            }
            else
            {
                // a reasonable guess the max packet size we will use
                return new BinaryWriter(new MemoryStream(32000), System.Text.Encoding.UTF8);
            }
        }

        public static void RecycleBinaryWriter(BinaryWriter obj)
        {
            // The writer must wrap a MemoryStream, or this cast throws InvalidCastException.
            // SetLength(0) also moves Position back to 0, and capacity is kept.
            var ms = (MemoryStream)obj.BaseStream;
            ms.SetLength(0);
            BinaryWriterRecycleList.Push(obj);
        }

        public static MemoryStream GetMemoryStream()
        {
            if (MemoryStreamRecycleList.TryPop(out MemoryStream ms))
            {
                return ms;
            }
            else
            {
                return new MemoryStream(32000);
            }
        }

        public static void RecycleMemoryStream(MemoryStream obj)
        {
            // Empties the stream and resets Position to 0, keeping its grown capacity.
            obj.SetLength(0);
            MemoryStreamRecycleList.Push(obj);
        }

        public static StringBuilder GetStringBuilder()
        {
            if (StringBuilderRecycleList.TryPop(out StringBuilder sb))
            {
                return sb;
            }
            else
            {
                // a reasonable guess the max packet size we will use
                return new StringBuilder(16000);
            }
        }

        public static void RecycleStringBuilder(StringBuilder obj)
        {
            obj.Length = 0;
            StringBuilderRecycleList.Push(obj);
        }

        public static byte[] GetByteArray()
        {
            // Recycled arrays keep their previous contents, so callers cannot assume zeros.
            if (ByteArrayRecycleList.TryPop(out byte[] ba))
            {
                return ba;
            }
            else
            {
                // this matches the max size for all mesh packets
                return new byte[65535];
            }
        }

        public static void RecycleByteArray(byte[] obj)
        {
            // Any non-null array is accepted whatever its length, so GetByteArray can return an
            // array that is not 65535 bytes long.
            if (obj != null) ByteArrayRecycleList.Push(obj);
        }
        
        public static IPAddress CreateIpSubnetMaskByHostBitLength(int hostpartLength)
        {
            byte[] bytes = new byte[4];
            int hostbit = hostpartLength;
            // For hostpartLength 12, netbit is 20. Octets 0 and 1 are full (8 and 16 are both at
            // most 20). Octet 2 gets 20 - 16 = 4 leading ones, 11110000 = 240, and octet 3 is 0,
            // giving 255.255.240.0.
            int netbit = 32 - hostbit;

            // a host part of 31 or 32 bits leaves less than 2 net bits. In this case return null
            if (netbit < 2)
            {
                // hostpartLength above 32 also returns null here. A value of 0 or less gives
                // netbit 32 or more, which makes every octet 255.
                return null;
            }

            for (int i = 0; i < 4; i++)
            {
                if (i * 8 + 8 <= netbit)
                {
                    bytes[i] = (byte)255;
                }
                else if (i * 8 > netbit)
                {
                    bytes[i] = (byte)0;
                }
                else
                {
                    // At most one octet takes this branch. When netbit is a multiple of 8,
                    // offsetOfByte is 0 and the octet is 0.
                    int offsetOfByte = netbit - (i * 8);
                    string bits = string.Empty.PadLeft(offsetOfByte, '1').PadRight(8, '0');
                    bytes[i] = Convert.ToByte(bits, 2);
                }
            }

            return new IPAddress(bytes);
        }

        public static IPAddress CreateIpSubnetMaskByNetBitLength(int netpartLength)
        {
            // netpartLength 24 gives a host part of 8 and the mask 255.255.255.0. Net lengths 0
            // and 1 return null through the host-bit check.
            return CreateIpSubnetMaskByHostBitLength(32 - netpartLength);
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            // A 4-byte IPv4 address paired with a 16-byte IPv6 mask returns null.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                return null;

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                // Each byte ANDed with its mask byte keeps the network bits. An address byte of 5
                // under a mask byte of 240, for example, gives 0.
                broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(broadcastAddress);
        }

        public static bool IsInSameSubnet(IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            IPAddress network1 = GetNetworkAddress(address, subnetMask);
            IPAddress network2 = GetNetworkAddress(address2, subnetMask);


            // A null from either GetNetworkAddress call, caused by a family mismatch, counts as
            // not the same subnet.
            return (network1 != null && network2 != null && network1.Equals(network2));
        }

        /// <summary>
        /// Checks if the user name is valid - only alpha, dot, underscore and @ characters
        /// If the user name has more than 128 characters, it will fail
        /// They need to be URL friendly
        /// </summary>
        /// <param name="userName">The user name check</param>
        /// <returns>true if the user name is not valid</returns>
        public static bool HasInvalidUserName(string userName)
        {
            // Only ASCII letters, underscore, dot and @ match, with no digits, and the length must
            // be 1 to 128. An empty name counts as invalid, and null throws ArgumentNullException
            // from Match.
            Regex r = new Regex("^[a-zA-Z_.@]{1,128}$");
            Match m = r.Match(userName);
            return !m.Success;
        }

        /// <summary>
        /// Indexed by a nibble from 0 to 15, which makes BytesToHex output uppercase.
        /// </summary>
        private static char[] hexlookup = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Set when the type initializes, from the executable's startup folder. The field is public
        /// and can be reassigned.
        /// </summary>
        public static string LogFilePath = Application.StartupPath;
    }

}
