/*
 * Builds, signs, parses and checks a policy block. The block starts with a 68-byte header: the
 * SHA-256 of the signing certificate, the policy ID that MeshUtils.GetKeyHash returns for that
 * certificate, and a big-endian serial. After the header come type-length-value tags for the name,
 * web service address or DNS name, revocation hashes, admin credentials, permission flags and
 * advanced settings. Serialize writes the header and only the tags whose properties are set, then
 * signs the bytes with the certificate and keeps the result in RawBlock. Unserialize verifies the
 * signature and checks both header hashes against the signing certificate. It then walks the tags
 * to fill a new block, deriving the peer-to-peer, management and KVM timeout values from the
 * settings pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace MeshInterface
{
    /// <summary>
    /// The same fields are written by Serialize and read back by Unserialize, so a change to one
    /// tag's layout must be made in both methods.
    /// </summary>
    public sealed class PolicyInfoBlock
    {
        private const int HashSizeInBytes = 32;
        private const int PolicyIdSizeInBytes = 32;
        private const int SerialSizeInBytes = sizeof(uint);
        /// <summary>
        /// Every tag starts with this 4-byte header: a big-endian ushort type, then a big-endian
        /// ushort length that counts the header itself.
        /// </summary>
        private const int GeneralHeaderSizeInBytes = sizeof(ushort) + sizeof(ushort);
        private const int WebServiceHashSizeInBytes = HashSizeInBytes;
        private const int IpSizeInBytes = 4;
        private const int PortSizeInBytes = 2;
        /// <summary>
        /// Adds up to 4 + 32 + 4 + 2 = 42, the only length Unserialize accepts for a WebService
        /// tag, which holds a 4-byte address.
        /// </summary>
        private const int WebServiceDataSizeInBytes = GeneralHeaderSizeInBytes + WebServiceHashSizeInBytes + IpSizeInBytes + PortSizeInBytes;
        /// <summary>
        /// Adds up to 4 + 32 + 2 = 38, the bytes of a WebServiceDns tag that are not the hostname,
        /// so hostname length = tag length - 38.
        /// </summary>
        private const int WebServiceDnsIpOffsetInBytes = GeneralHeaderSizeInBytes + WebServiceHashSizeInBytes + PortSizeInBytes;
        private const int RevocationSizeInBytes = 32;

        private const int WebPermissionFlagSizeInBytes = sizeof(ulong);
        private const int EachSettingSizeInBytes = 2;

        public byte[] PolicyID { get; set; }
        public uint Serial { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public string PolicyIdHex { get; set; }
        public byte[] RawBlock { get; set; }

        public object Tag { get; set; }
        public string Name { get; set; }
        public byte[][] RevocationList { get; set; }
        public IPEndPoint WebService { get; set; }
        public string WebServiceDns { get; set; }
        /// <summary>
        /// Used only together with WebServiceDns; Serialize writes the DNS tag only when this is
        /// above zero.
        /// </summary>
        public int WebServicePort;
        public byte[] WebServiceHash { get; set; }
        public byte[] MeshAdminPrivateCert { get; set; }
        public uint PeerToPeerModeFlag { get; set; }
        public uint ManagementModeFlag { get; set; }
        public ushort UserConsentKvmTimeout { get; set; }
        public ushort[] Settings { get; set; }

        /// <summary>
        /// Defaults to Wakeup only. Serialize leaves out the permissions tag when the flags equal
        /// this default, and Unserialize keeps the default when the tag is absent, so the value
        /// survives a round trip.
        /// </summary>
        public uint WebPermissionFlags1 { get; set; } = (uint)WebServicePermissionFlags.Wakeup;
        /// <summary>
        /// Falls back to the hex policy ID when no name is set.
        /// </summary>
        public override string ToString() { return string.IsNullOrEmpty(Name) ? PolicyIdHex : Name; }
        /// <summary>
        /// Single-bit flags tested against WebPermissionFlags1 by IsWebServiceAllowed.
        /// </summary>
        public enum WebServicePermissionFlags
        {
            Wakeup = 0x00000001,
            Sleep = 0x00000002,
            Reset = 0x00000004,
            TcpRelay = 0x00000008,
            Alert = 0x00000010,
            Command = 0x00000020,
            Kvm = 0x00000040,
            Files = 0x00000080,
            Manage = 0x00000100,
            Location = 0x00000200,
            UserConsentKvm = 0x00000400
        }
        /// <summary>
        /// Tag type codes as written in the ushort type field of each tag header; Unserialize skips
        /// tags with any other code.
        /// </summary>
        private enum PolicyBlockSubTypes
        {
            PolicyName = 1,
            WebService = 2,
            Revocation = 3,
            AdminPrivate = 4,
            WebPermissions = 5,
            WebServiceDns = 6,
            Settings = 7
        }

        /// <summary>
        /// Keys used in the Settings array, which holds key/value pairs of ushorts; Unserialize
        /// acts only on keys 13, 14 and 17.
        /// </summary>
        public enum AdvancedSettingsOptions
        {
            MasCycleTime = 1,
            MasAmtRetryCount = 2,
            MasTlsFallbackTimeout = 3,
            MasMulticastTimerMin = 4,
            MasMulticastTimerVar = 5,
            MasServiceTimeBeforeConnect = 6,
            MasServiceConnectionRetry = 7,
            MasServiceIdleTimeout = 8,
            MasMeshMaxTargets = 9,
            MasMeshMaxHttpConnections = 10,
            MasUdpAttemptStart = 11,
            MasUdpAttemptSpacing = 12,
            MasPeerToPeerMode = 13,
            MasManagementMode = 14,
            MasLocalManagementMode = 15,
            MasUserConsent = 16,
            MasTimeoutUserConsentKvm = 17,
        }

        /// <summary>
        /// Bit values that Unserialize adds into PeerToPeerModeFlag from MasPeerToPeerMode
        /// settings.
        /// </summary>
        public enum PeerToPeerMode
        {
            P2PmTcpLoopbackOnly = 0x01, // AMT peer-to-peer communication is allowed only on loopback interfaces via TCP, not any other interfaces
            P2PmBlockTcp = 0x02, // AMT peer-to-peer communication is blocked via TCP on all interfaces
            P2PmUdpLoopbackOnly = 0x04, // AMT peer-to-peer communication is allowed only on loopback interfaces via UDP, not any other interfaces
            P2PmBlockUdp = 0x08, // AMT peer-to-peer communication is blocked via UDP on all interfaces
            P2PmNoMulticast = 0x10, // AMT cannot send multicast discovery messages
            P2PmNoProxy = 0x20, // AMT should not act as a proxy
            P2PmAllowOtherMesh = 0x40  // AMT should not reject other MeshAgents
        }

        /// <summary>
        /// Bit values that Unserialize adds into ManagementModeFlag from MasManagementMode
        /// settings.
        /// </summary>
        public enum ManagementMode
        {
            MagmLoopbackOnly = 0x01, // Management interface is loopback only on 127.0.0.1. AMT cannot communicate with non-local network.
            MagmBlockTcp = 0x02, // All HTTP operations are blocked. This causes Intel AMT user notifications, such as Opt-In, Alert and Remote connect etc., to fail silently.
            MagmBlockStun = 0x04, // Disables STUN processing. AMT operates in a much more passive way. If AMT is blocked behind a NAT, AMT will not communicate to the outside.
            MagmBlockAmtSol = 0x08 // Blocks all HTTP and also blocks all Serial-Over-LAN. Only loopback operation is possible.
        }

        /// <summary>
        /// Used by Unserialize, which sets Certificate and RawBlock itself after construction.
        /// </summary>
        private PolicyInfoBlock(byte[] policyId, uint serial)
        {
            PolicyID = policyId;
            Serial = serial;
            PolicyIdHex = MeshUtils.BytesToHex(policyId);
        }

        /// <summary>
        /// Builds a new policy owned by cert; Serialize recomputes the ID from the same certificate
        /// each time it runs.
        /// </summary>
        public PolicyInfoBlock(X509Certificate2 cert)
        {
            Serial = 1;                         // By default, the policy serial is always 1 when a new policy is created.
            PolicyID = MeshUtils.GetKeyHash(cert);
            PolicyIdHex = MeshUtils.BytesToHex(PolicyID);
            Certificate = cert;
        }

        /// <summary>
        /// Certificate stays null here, and Serialize reads Certificate.HasPrivateKey, so a
        /// certificate must be assigned before a non-zero serial block is serialized.
        /// </summary>
        public PolicyInfoBlock() { }

        public bool IsWebServiceAllowed(WebServicePermissionFlags flag)
        {
            // True when any bit of flag is set; with a combined flag value, one matching bit is
            // enough.
            return (this.WebPermissionFlags1 & (uint)flag) != 0;
        }

        public bool IsPeerToPeerDisabled()
        {
            // 31 covers the five lowest PeerToPeerMode bits (0x01 to 0x10), and 1 + 4 are
            // MagmLoopbackOnly and MagmBlockStun. Both flag groups need at least one such bit set;
            // for example, PeerToPeerModeFlag 0x02 and ManagementModeFlag 0x04 give true.
            return ((this.PeerToPeerModeFlag & 31) != 0) && ((this.ManagementModeFlag & (1 + 4)) != 0);
        }

        public byte[] Serialize()
        {
            // A serial of zero means no valid policy, so no bytes are produced.
            if (Serial == 0) return null; // Invalid policy, return null.
            // Without the private key the block cannot be re-signed, so the bytes last received by
            // Unserialize are returned unchanged; they may be null.
            if (Certificate.HasPrivateKey == false) return this.RawBlock; // We are not in control of this policy, return the raw block instead.
            PolicyID = MeshUtils.GetKeyHash(Certificate); // We need to recompute the policyID before we serialize.
            PolicyIdHex = MeshUtils.BytesToHex(PolicyID); // Compute the PolicyIDHex

            BinaryWriter wr = MeshUtils.GetBinaryWriter(); // Output data;
            SHA256Managed sha256 = new SHA256Managed();
            // DER bytes of the certificate; Unserialize recomputes this same hash from the signing
            // certificate and rejects the block on any mismatch.
            byte[] hash = sha256.ComputeHash(Certificate.Export(X509ContentType.Cert));
            sha256.Dispose();

            wr.Write(hash, 0, HashSizeInBytes); // Public Key Hash
            wr.Write(PolicyID, 0, PolicyIdSizeInBytes); // Policy Hash
            // HostToNetworkOrder followed by GetBytes stores the serial as 4 big-endian bytes on
            // any host, matching the NetworkToHostOrder read in Unserialize.
            wr.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)Serial)), 0, SerialSizeInBytes); // Serial #

            // Write Name field
            if (string.IsNullOrEmpty(Name) == false)
            {
                byte[] nameBin = UTF8Encoding.UTF8.GetBytes(Name);
                wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.PolicyName));
                // The length counts the 4-byte header; for example, the name "Lab" gives 3 + 4 =
                // 7.
                wr.Write(IPAddress.HostToNetworkOrder((short)(nameBin.Length + 4)));
                wr.Write(nameBin, 0, nameBin.Length);
            }

            // Write the web service field
            if (WebServiceHash != null && WebServiceHash.Length == WebServiceHashSizeInBytes)
            {
                // An IP endpoint takes priority; the DNS form is written only when WebService is
                // null, and neither is written without a 32-byte WebServiceHash.
                if (WebService != null)
                {
                    // Write WebService field
                    byte[] ip = WebService.Address.GetAddressBytes();
                    wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.WebService));
                    // For an IPv4 address this is 4 + 32 + 4 + 2 = 42, the value Unserialize
                    // requires.
                    wr.Write(IPAddress.HostToNetworkOrder((short)(GeneralHeaderSizeInBytes + WebServiceHashSizeInBytes + ip.Length + PortSizeInBytes)));
                    wr.Write(WebServiceHash, 0, WebServiceHashSizeInBytes);
                    wr.Write(ip, 0, ip.Length);
                    wr.Write(IPAddress.HostToNetworkOrder((short)(WebService.Port)));
                }
                else if ((WebServiceDns != null) && (WebServicePort > 0))
                {
                    // Write WebServiceDns field
                    byte[] dns = UTF8Encoding.UTF8.GetBytes(WebServiceDns.Replace("\0", "").Trim() + "\0");
                    // The hostname has its NUL characters removed, is trimmed and gets one
                    // trailing NUL; for example, "mesh.local" becomes 11 bytes and the tag length
                    // becomes 4 + 32 + 11 + 2 = 49.
                    wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.WebServiceDns));
                    wr.Write(IPAddress.HostToNetworkOrder((short)(GeneralHeaderSizeInBytes + WebServiceHashSizeInBytes + dns.Length + PortSizeInBytes)));
                    wr.Write(WebServiceHash, 0, WebServiceHashSizeInBytes);
                    wr.Write(dns, 0, dns.Length);
                    wr.Write(IPAddress.HostToNetworkOrder((short)(WebServicePort)));
                }
            }

            if (RevocationList != null)
            {
                // Write Revocation List field
                MemoryStream ms = MeshUtils.GetMemoryStream();
                // Each entry contributes exactly its first 32 bytes, so every entry must be at
                // least 32 bytes long; an empty list still writes a 4-byte tag, which Unserialize
                // skips.
                foreach (byte[] i in RevocationList) { ms.Write(i, 0, RevocationSizeInBytes); }
                byte[] revocationData = ms.ToArray();
                MeshUtils.RecycleMemoryStream(ms);
                wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.Revocation));
                // For example, three entries give a length of 4 + 96 = 100.
                wr.Write(IPAddress.HostToNetworkOrder((short)(4 + revocationData.Length)));
                wr.Write(revocationData, 0, revocationData.Length);
            }

            if (MeshAdminPrivateCert != null)
            {
                // Write Admin Private Credentials
                wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.AdminPrivate));
                // The credential bytes are copied as given, so their length plus 4 must fit in the
                // ushort length field.
                wr.Write(IPAddress.HostToNetworkOrder((short)(4 + MeshAdminPrivateCert.Length)));
                wr.Write(MeshAdminPrivateCert, 0, MeshAdminPrivateCert.Length);
            }

            // Write the serialize web permissions structure
            if ((WebServiceDns != null) || (WebService != null)) {
                // Needs the same 32-byte hash that the web service tags need, and is skipped when
                // the flags are still the default Wakeup value.
                if (WebServiceHash != null && WebServiceHash.Length == WebServiceHashSizeInBytes && WebPermissionFlags1 != 0x00000001) { 
                    wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.WebPermissions));
                    // 8 = 4-byte header + 4-byte big-endian flag value.
                    wr.Write(IPAddress.HostToNetworkOrder((short)WebPermissionFlagSizeInBytes));
                    wr.Write(IPAddress.HostToNetworkOrder((int)WebPermissionFlags1));
                }
            }

            // Write Advanced Settings tags
            if (Settings != null)
            {
                wr.Write(IPAddress.HostToNetworkOrder((short)PolicyBlockSubTypes.Settings));
                // 4 + 2 bytes per value. Unserialize accepts this tag only when its length is a
                // multiple of 4, which means an even number of values (whole key/value pairs).
                wr.Write(IPAddress.HostToNetworkOrder((short)(4 + (Settings.Length * 2))));
                foreach (ushort setting in Settings)
                {
                    wr.Write(IPAddress.HostToNetworkOrder((short)setting));
                }
            }

            // The whole buffer, header and tags, is signed with the certificate's private key, and
            // the signed form both becomes RawBlock and is returned.
            RawBlock = MeshUtils.SignMsg(((MemoryStream)wr.BaseStream).ToArray(), Certificate); // Sign the policy
            MeshUtils.RecycleBinaryWriter(wr);
            return RawBlock;
        }

        /// <summary>
        /// Returns null when the signature fails, when either header hash does not match the
        /// signing certificate, when a tag header or length runs past the end, or when a tag is
        /// shorter than its header. Known tags with a length their case does not accept are skipped
        /// without error.
        /// </summary>
        public static PolicyInfoBlock Unserialize(byte[] data)
        {
            int ptr = 0;

            // Check the signature of the agent block
            byte[] signedBlob;
            X509Certificate2 signingCert;
            // Requires at least the 68-byte header read below.
            if (MeshUtils.VerifyMsg(data, out signedBlob, out signingCert) == false || signingCert == null || signedBlob.Length < HashSizeInBytes + PolicyIdSizeInBytes + SerialSizeInBytes) return null;

            // Check the hash of the certificate
            byte[] hash;
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                hash = sha256.ComputeHash(signingCert.Export(X509ContentType.Cert));
                // The first 32 bytes must equal the SHA-256 of the DER certificate that signed the
                // block, which ties the block to that certificate.
                for (int i = 0; i < HashSizeInBytes; i++) { if (hash[i] != signedBlob[i]) return null; }
            }
            ptr += HashSizeInBytes;

            // Get the policy ID
            byte[] policyId = new byte[PolicyIdSizeInBytes];
            Array.Copy(signedBlob, ptr, policyId, 0, PolicyIdSizeInBytes);

            // Check the policy ID
            byte[] idHash = MeshUtils.GetKeyHash(signingCert);
            // The policy ID in the block must equal GetKeyHash of the signing certificate, so a
            // policy signed by a different key is rejected.
            for (int i = ptr; i < ptr + PolicyIdSizeInBytes; i++) { if (idHash[i - ptr] != signedBlob[i]) return null; }
            ptr += PolicyIdSizeInBytes;

            // Get the serial number
            uint serial = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(signedBlob, ptr));
            PolicyInfoBlock policyInfoBlock = new PolicyInfoBlock(policyId, serial);
            policyInfoBlock.Certificate = signingCert;
            // Keeps the full signed message, not just the content, so Serialize can return it
            // unchanged when the private key is absent.
            policyInfoBlock.RawBlock = data;
            ptr += SerialSizeInBytes;

            // Go thru all the tags of the policy
            int index = ptr;
            ushort subBlockLength;
            // Each step jumps over the whole tag. The length check below keeps subBlockLength at
            // least 4, so the loop always moves forward.
            for (; index < signedBlob.Length; index += subBlockLength)
            {
                if (index + GeneralHeaderSizeInBytes > signedBlob.Length) return null; // Incomplete tag header
                ushort subBlockType = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index));
                subBlockLength = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index + 2));
                // Rejects a length below the 4-byte header and any tag that would run past the
                // content; for example, at index 68 in a 100-byte blob a length of 40 fails
                // because 108 > 100.
                if (subBlockLength < GeneralHeaderSizeInBytes || index + subBlockLength > signedBlob.Length) return null; // Invalid length

                switch ((PolicyBlockSubTypes)subBlockType)
                {
                    case PolicyBlockSubTypes.PolicyName:
                        {
                            // The name is every byte after the header, decoded as UTF-8.
                            policyInfoBlock.Name = UTF8Encoding.UTF8.GetString(signedBlob, index + 4, subBlockLength - 4);
                            break;
                        }
                    case PolicyBlockSubTypes.WebService:
                        {
                            // Only the 42-byte form is read: hash at offset 4, a 4-byte IPv4
                            // address at 36 and a big-endian port at 40.
                            if (subBlockLength != WebServiceDataSizeInBytes) break;
                            policyInfoBlock.WebServiceHash = new byte[32];
                            Array.Copy(signedBlob, index + 4, policyInfoBlock.WebServiceHash, 0, 32);
                            byte[] ipData = new byte[4];
                            Array.Copy(signedBlob, index + 4 + 32, ipData, 0, 4);
                            IPAddress ip = new IPAddress(ipData);
                            ushort port = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index + 4 + 32 + 4));
                            policyInfoBlock.WebService = new IPEndPoint(ip, port);
                            break;
                        }
                    case PolicyBlockSubTypes.WebServiceDns:
                        {
                            // A tag of 38 bytes or fewer has no room for a hostname and is
                            // ignored.
                            if (subBlockLength <= WebServiceDnsIpOffsetInBytes) break;
                            policyInfoBlock.WebServiceHash = new byte[32];
                            Array.Copy(signedBlob, index + 4, policyInfoBlock.WebServiceHash, 0, 32);
                            int hostnameLen = subBlockLength - WebServiceDnsIpOffsetInBytes;
                            byte[] hostname = new byte[hostnameLen];
                            Array.Copy(signedBlob, index + 4 + 32, hostname, 0, hostnameLen);
                            policyInfoBlock.WebServiceDns = UTF8Encoding.UTF8.GetString(hostname).Replace("\0","").Trim();
                            // The port sits right after the hostname; in the 49-byte example the
                            // hostname is 11 bytes and the port is read at index + 47.
                            policyInfoBlock.WebServicePort = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index + 4 + 32 + hostnameLen));
                            break;
                        }
                    case PolicyBlockSubTypes.Revocation:
                        {
                            // The payload must be a non-empty whole number of 32-byte hashes;
                            // otherwise the tag is ignored and RevocationList stays null.
                            if (subBlockLength <= 4 || ((subBlockLength - 4) % 32 != 0)) break;
                            int p = 4;
                            ArrayList rv = new ArrayList();
                            for (; p < subBlockLength; p += 32)
                            {
                                byte[] i = new byte[32];
                                Array.Copy(signedBlob, index + p, i, 0, 32);
                                rv.Add(i);
                            }
                            policyInfoBlock.RevocationList = (byte[][])rv.ToArray(typeof(byte[]));
                            break;
                        }
                    case PolicyBlockSubTypes.AdminPrivate:
                        {
                            if (subBlockLength <= 4) break;
                            policyInfoBlock.MeshAdminPrivateCert = new byte[subBlockLength - 4];
                            Array.Copy(signedBlob, index + 4, policyInfoBlock.MeshAdminPrivateCert, 0, subBlockLength - 4);
                            break;
                        }
                    case PolicyBlockSubTypes.WebPermissions:
                        {
                            // The tag must cover its header and 4 flag bytes; the flags replace
                            // the Wakeup default.
                            if (subBlockLength < WebPermissionFlagSizeInBytes) break;
                            policyInfoBlock.WebPermissionFlags1 = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(signedBlob, index + 4));
                            break;
                        }
                    case PolicyBlockSubTypes.Settings:
                        {
                            // A length that is a multiple of 4 gives an even count of ushorts, so
                            // the values split into whole key/value pairs.
                            if (subBlockLength <= 4 || ((subBlockLength % 4) != 0)) break;
                            policyInfoBlock.Settings = new ushort[(subBlockLength - 4) / 2];
                            for (int i = 0; i < ((subBlockLength - 4) / 2); i++)
                            {
                                policyInfoBlock.Settings[i] = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index + 4 + (i * 2)));
                            }

                            int settingLength = policyInfoBlock.Settings.Length;
                            if (settingLength % 2 == 0) // Length is a multiple of 2, we support this
                            {
                                for (int i = 0; i < settingLength; i += 2)
                                {
                                    // Even slots hold keys and odd slots hold values. For example,
                                    // [13, 0x11, 17, 30] adds 0x11 to PeerToPeerModeFlag and 30 to
                                    // UserConsentKvmTimeout. Repeated keys add up, and other keys
                                    // stay only in Settings.
                                    switch (policyInfoBlock.Settings[i])
                                    {
                                        case (ushort)AdvancedSettingsOptions.MasPeerToPeerMode:
                                            policyInfoBlock.PeerToPeerModeFlag += policyInfoBlock.Settings[i + 1];
                                            break;
                                        case (ushort)AdvancedSettingsOptions.MasManagementMode:
                                            policyInfoBlock.ManagementModeFlag += policyInfoBlock.Settings[i + 1];
                                            break;
                                        case (ushort)AdvancedSettingsOptions.MasTimeoutUserConsentKvm:
                                            policyInfoBlock.UserConsentKvmTimeout += policyInfoBlock.Settings[i + 1];
                                            break;
                                    }
                                }
                            }
                            break;
                        }
                }
            }

            // The block is returned only when the tags end exactly at the end of the signed
            // content.
            return index == signedBlob.Length ? policyInfoBlock : null;
        }
    }

    /// <summary>
    /// Plain holder for the state of several AMT-related components and when it was last updated.
    /// </summary>
    public sealed class ExtraAMTInfo
    {
        public DateTime LastUpdated { get; set; }
        public ConfigurableAMTComponent HECIDriver { get; set; }
        public ConfigurableAMTComponent CorporateDNS { get; set; }
        public ConfigurableAMTComponent CorporateVPN { get; set; }
        public ConfigurableAMTComponent IntelNic { get; set; }
    }

    /// <summary>
    /// A value type, so copying an ExtraAMTInfo property gives a separate copy; changing that copy
    /// does not change the stored component.
    /// </summary>
    public struct ConfigurableAMTComponent
    {
        public string Name { get; set; }
        public bool Status { get; set; }
        public string Details { get; set; }
    }
}
