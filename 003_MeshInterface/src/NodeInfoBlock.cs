using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MeshInterface
{
    /// <summary>
    /// The node block an agent publishes about itself, kept as NodeData. It is signed by the agent
    /// like a policy block: a 32-byte hash of the agent certificate, the 32-byte node ID (the key
    /// hash of that certificate), a 4-byte big-endian serial, then type-length-value tags whose
    /// lengths include their own 4-byte header.
    /// </summary>
    public sealed class NodeInfoBlock
    {
        private const int HashSizeInBytes = 32;
        private const int NodeIdSizeInBytes = 32;
        private const int SerialSizeInBytes = sizeof(uint);
        private const int GeneralHeaderSizeInBytes = sizeof(ushort) + sizeof(ushort);
        private const int TrustedPolicySizeInBytes = 32;
        /// <summary>
        /// Build number (4 bytes, big-endian), provisioning state (1 byte) and TLS flags (1 byte:
        /// bit 0 TLS enabled, bit 1 TLS only).
        /// </summary>
        private const int MeInfoSizeInBytes = sizeof(uint) + 1 + 1;
        /// <summary>
        /// Packed version (4 bytes, big-endian), flags (4 bytes, big-endian), SKU (1 byte),
        /// provisioning mode (1 byte) and the 16-byte platform UUID.
        /// </summary>
        private const int MeDetailsSizeInBytes = sizeof(uint) + sizeof(uint) + 1 + 1 + 16;
        private const int MacSizeInBytes = 6;
        /// <summary>
        /// MAC (6 bytes), IPv4 address, subnet mask and gateway (4 bytes each), gateway MAC
        /// (6 bytes) and IPv6 address (16 bytes); the DNS suffix in UTF-8 takes the rest.
        /// </summary>
        private const int LocalInterfaceSizeInBytes = MacSizeInBytes + 4 + 4 + 4 + MacSizeInBytes + 16;

        public byte[] NodeID { get; set; }
        public string NodeIdHex { get; set; }
        public uint Serial { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public byte[] RawBlock { get; set; }
        public byte[] TrustedPolicy { get; set; }
        public string TrustedPolicyHex { get; set; }
        public ComputerInformationStruct ComputerInfo { get; set; }
        /// <summary>
        /// Null when the agent reported no Intel ME.
        /// </summary>
        public MeInformationStruct MeInfo { get; set; }
        /// <summary>
        /// Free text set by the agent's installer, such as "*TRANSITIVE-" and a node id in hex.
        /// </summary>
        public string AgentTag { get; set; }
        public LocalInterfaceStruct[] LocalInterfaces { get; set; }
        public AgentLocalAdminMode LocalAdminMode { get; set; }

        private enum NodeBlockSubTypes
        {
            TrustedPolicy = 1,
            ComputerInfo = 2,
            MeInfo = 3,
            AgentTag = 4,
            LocalInterface = 5,
            MeDetails = 6,
            MeAccount = 7,
            LocalAdminMode = 8
        }

        private NodeInfoBlock(byte[] nodeId, uint serial)
        {
            NodeID = nodeId;
            Serial = serial;
            NodeIdHex = MeshUtils.BytesToHex(nodeId);
        }

        /// <summary>
        /// Returns null when the signature is bad, when the certificate hash or node ID does not
        /// match the signer, when a tag length is malformed, or when the tags do not end exactly at
        /// the blob's end. A tag of the wrong size is skipped, and an unknown tag is skipped by its
        /// length.
        /// </summary>
        public static NodeInfoBlock Unserialize(byte[] data)
        {
            byte[] signedBlob;
            X509Certificate2 signingCert;
            if (data == null || MeshUtils.VerifyMsg(data, out signedBlob, out signingCert) == false || signingCert == null) return null;
            if (signedBlob.Length < HashSizeInBytes + NodeIdSizeInBytes + SerialSizeInBytes) return null;

            // The block is bound to its signer by the certificate hash and by the node ID.
            byte[] hash;
            using (SHA256Managed sha256 = new SHA256Managed()) { hash = sha256.ComputeHash(signingCert.Export(X509ContentType.Cert)); }
            for (int i = 0; i < HashSizeInBytes; i++) { if (hash[i] != signedBlob[i]) return null; }
            int ptr = HashSizeInBytes;

            byte[] idHash = MeshUtils.GetKeyHash(signingCert);
            for (int i = 0; i < NodeIdSizeInBytes; i++) { if (idHash[i] != signedBlob[ptr + i]) return null; }
            byte[] nodeId = new byte[NodeIdSizeInBytes];
            Array.Copy(signedBlob, ptr, nodeId, 0, NodeIdSizeInBytes);
            ptr += NodeIdSizeInBytes;

            uint serial = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(signedBlob, ptr));
            ptr += SerialSizeInBytes;

            NodeInfoBlock nodeInfoBlock = new NodeInfoBlock(nodeId, serial);
            nodeInfoBlock.Certificate = signingCert;
            nodeInfoBlock.RawBlock = data;

            int index = ptr;
            ushort subBlockLength;
            List<LocalInterfaceStruct> localInterfaces = new List<LocalInterfaceStruct>();
            for (; index < signedBlob.Length; index += subBlockLength)
            {
                if (index + GeneralHeaderSizeInBytes > signedBlob.Length) return null;
                ushort subBlockType = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index));
                subBlockLength = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(signedBlob, index + 2));
                if (subBlockLength < GeneralHeaderSizeInBytes || index + subBlockLength > signedBlob.Length) return null; // Invalid length

                int payloadLength = subBlockLength - GeneralHeaderSizeInBytes;
                byte[] payload = new byte[payloadLength];
                Array.Copy(signedBlob, index + GeneralHeaderSizeInBytes, payload, 0, payloadLength);

                switch ((NodeBlockSubTypes)subBlockType)
                {
                    case NodeBlockSubTypes.TrustedPolicy:
                        {
                            if (payloadLength != TrustedPolicySizeInBytes) break;
                            nodeInfoBlock.TrustedPolicy = payload;
                            nodeInfoBlock.TrustedPolicyHex = MeshUtils.BytesToHex(payload);
                            break;
                        }
                    case NodeBlockSubTypes.ComputerInfo:
                        {
                            // The parsers take the 590-byte form with the FQDN or the older 142-byte
                            // form, and give null for any other size.
                            nodeInfoBlock.ComputerInfo = ComputerInformationParser.GetComputerInformationStructFrom590ByteArray(payload)
                                ?? ComputerInformationParser.GetComputerInformationStructFrom142ByteArray(payload);
                            break;
                        }
                    case NodeBlockSubTypes.MeInfo:
                        {
                            if (payloadLength != MeInfoSizeInBytes) break;
                            nodeInfoBlock.MeInfo = new MeInformationStruct
                            {
                                FwBuildNumber = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(payload, 0)),
                                ProvisioningState = (IntelAmtProvisioningState)payload[4],
                                TlsEnabled = (payload[5] & 1) != 0,
                                TlsOnly = (payload[5] & 2) != 0
                            };
                            break;
                        }
                    case NodeBlockSubTypes.AgentTag:
                        {
                            nodeInfoBlock.AgentTag = Encoding.UTF8.GetString(payload);
                            break;
                        }
                    case NodeBlockSubTypes.LocalInterface:
                        {
                            if (payloadLength < LocalInterfaceSizeInBytes) break;
                            localInterfaces.Add(new LocalInterfaceStruct
                            {
                                Mac = SubArray(payload, 0, MacSizeInBytes),
                                Address = new IPAddress(SubArray(payload, 6, 4)),
                                Subnet = new IPAddress(SubArray(payload, 10, 4)),
                                Gateway = new IPAddress(SubArray(payload, 14, 4)),
                                GatewayMac = SubArray(payload, 18, MacSizeInBytes),
                                Address6 = new IPAddress(SubArray(payload, 24, 16)),
                                Fqdn = Encoding.UTF8.GetString(payload, LocalInterfaceSizeInBytes, payloadLength - LocalInterfaceSizeInBytes)
                            });
                            break;
                        }
                    case NodeBlockSubTypes.LocalAdminMode:
                        {
                            if (payloadLength != 1) break;
                            nodeInfoBlock.LocalAdminMode = (AgentLocalAdminMode)payload[0];
                            break;
                        }
                    case NodeBlockSubTypes.MeDetails:
                        {
                            if (payloadLength != MeDetailsSizeInBytes) break;
                            if (nodeInfoBlock.MeInfo == null) nodeInfoBlock.MeInfo = new MeInformationStruct();
                            nodeInfoBlock.MeInfo.Version = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(payload, 0));
                            nodeInfoBlock.MeInfo.Flags = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(payload, 4));
                            nodeInfoBlock.MeInfo.Sku = (HwSku)payload[8];
                            nodeInfoBlock.MeInfo.ProvisioningMode = (IntelAmtProvisioningMode)payload[9];
                            byte[] uuid = new byte[16];
                            Array.Copy(payload, 10, uuid, 0, 16);
                            nodeInfoBlock.MeInfo.Uuid = uuid;
                            break;
                        }
                    case NodeBlockSubTypes.MeAccount:
                        {
                            // A 1-byte length and the UTF-8 user name, then the same for the password.
                            if (payloadLength < 1 || payloadLength < 2 + payload[0] || payloadLength != 2 + payload[0] + payload[1 + payload[0]]) break;
                            if (nodeInfoBlock.MeInfo == null) nodeInfoBlock.MeInfo = new MeInformationStruct();
                            nodeInfoBlock.MeInfo.GuestUser = Encoding.UTF8.GetString(payload, 1, payload[0]);
                            nodeInfoBlock.MeInfo.GuestPassword = Encoding.UTF8.GetString(payload, 2 + payload[0], payload[1 + payload[0]]);
                            break;
                        }
                }
            }

            nodeInfoBlock.LocalInterfaces = localInterfaces.ToArray();
            return index == signedBlob.Length ? nodeInfoBlock : null;
        }

        private static byte[] SubArray(byte[] data, int offset, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// False only for firmware 6.0 through 11.7 with a build number below 3000; true when the
        /// agent reported no Intel ME.
        /// </summary>
        public bool IsIntelFwValid()
        {
            return MeInfo == null || MeInfo.Version < 0x00060000 || MeInfo.Version > 0x000B07FF || MeInfo.FwBuildNumber >= 3000;
        }

        /// <summary>
        /// The version with the build number, such as "v11.8.50.3425".
        /// </summary>
        public string GetFullAmtVersion()
        {
            return MeInfo == null ? string.Empty : MeInfo.VersionString + "." + MeInfo.FwBuildNumber;
        }
    }
}
