/*
 * Extension methods that do bitwise subnet arithmetic on IPAddress values. Each method that takes
 * a mask has an overload taking a prefix length, which builds the mask with
 * MeshUtils.CreateIpSubnetMaskByNetBitLength and delegates. The network and broadcast helpers work
 * byte by byte on arrays of any length. The first and last usable address and range validity
 * methods index byte 3 directly, so they follow the 4-byte IPv4 layout.
 */
using System;
using System.Net;
using MeshInterface;



namespace MeshServersCommon.code
{
    /// <summary>
    /// An extension class to provide IP operations on IPAddress Objects 
    /// </summary>
    public static class IPAddressExtensions
    {

        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        public static IPAddress GetBroadcastAddress(this IPAddress address, int cidrLength)
        {
            var mask = MeshUtils.CreateIpSubnetMaskByNetBitLength(cidrLength);
            return GetBroadcastAddress(address, mask);
        }

        public static IPAddress GetLastUsableAddress(this IPAddress address, IPAddress subnetMask)
        {
            if (subnetMask.GetAddressBytes()[3] == 255)
                return address;

            byte[] bytes = GetBroadcastAddress(address, subnetMask).GetAddressBytes();
            bytes[3] = (byte)(bytes[3] - 1);

            return new IPAddress(bytes);
        }

        public static IPAddress GetLastUsableAddress(this IPAddress address, int cidrLength)
        {
            var mask = MeshUtils.CreateIpSubnetMaskByNetBitLength(cidrLength);
            return GetLastUsableAddress(address, mask);
        }

        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(broadcastAddress);
        }

        public static IPAddress GetNetworkAddress(this IPAddress address, int cidrLength)
        {
            var mask = MeshUtils.CreateIpSubnetMaskByNetBitLength(cidrLength);
            return GetNetworkAddress(address, mask);
        }

        public static IPAddress GetFirstUsableAddress(this IPAddress address, IPAddress subnetMask)
        {
            if (subnetMask.GetAddressBytes()[3] == 255)
                return address;

            byte[] bytes = GetNetworkAddress(address, subnetMask).GetAddressBytes();
            bytes[3] = (byte)(bytes[3] + 1);

            return new IPAddress(bytes);
        }

        public static IPAddress GetFirstUsableAddress(this IPAddress address, int cidrLength)
        {
            var mask = MeshUtils.CreateIpSubnetMaskByNetBitLength(cidrLength);
            return GetFirstUsableAddress(address, mask);
        }

        public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            IPAddress network1 = address.GetNetworkAddress(subnetMask);
            IPAddress network2 = address2.GetNetworkAddress(subnetMask);

            return network1.Equals(network2);
        }

        public static bool IsValidIPAddressRange(this IPAddress startIpAddress, IPAddress endIpAddress)
        {
            byte[] startIpAddressBytes = startIpAddress.GetAddressBytes();
            byte[] endIpAddressBytes = endIpAddress.GetAddressBytes();

            for (int i = 0; i < 3; i++)
            {
                //If the current end byte is lower than the corresponding start byte, the range is invalid.
                if (endIpAddressBytes[i] < startIpAddressBytes[i])
                    return false;

                //If the current end byte is greater than the corresponding start byte, the range is valid.
                if (endIpAddressBytes[i] > startIpAddressBytes[i])
                    return true;
            }

            //If the range gets to this point it means that the first 3 bytes are the same in both addresses,
            //so we only have to determine if the last bytes are in a valid order.
            if (endIpAddressBytes[3] < startIpAddressBytes[3])
                return false;

            return true;
        }

        /// <summary>
        /// Get the number of addresses in the range between two IPAddresses, both ends included.
        /// The range from {1.1.1.1} to {1.1.1.5} holds 5 addresses.
        /// </summary>
        public static int GetAddressRangeDiff(this IPAddress startIpAddress, IPAddress endIpAddress)
        {
            byte[] startIpAddressBytes = startIpAddress.GetAddressBytes();
            byte[] endIpAddressBytes = endIpAddress.GetAddressBytes();

            // Addresses of different lengths return -1 rather than throwing.
            if (startIpAddressBytes.Length != endIpAddressBytes.Length)
                return -1;

            int carry = 0;
            int amount = 0;
            int size = startIpAddressBytes.Length - 1;
            for (int i = size; i >= 0; i--)
            {
                int diff = endIpAddressBytes[i] - carry - startIpAddressBytes[i];

                if (diff < 0)
                {
                    if (carry == 1)
                        diff += 1;
                    carry = 1;
                    amount = amount + (diff << ((size - i) * 8));
                }
                else
                {
                    if (carry == 1)
                        diff += 1;
                    carry = 0;
                    amount = amount + (diff << ((size - i) * 8));
                }
            }

            return amount + 1;
        }

        public static IPAddress GetNextAddress(this IPAddress address)
        {
            byte[] addressBytes = address.GetAddressBytes();

            addressBytes[addressBytes.Length - 1]++;

            bool carry = false;
            carry = addressBytes[addressBytes.Length - 1] == 0;

            //Can't do foreach because addressBytes isn't a IEnumerable. :(
            for (int i = (addressBytes.Length - 1); i > 0; i--)
            {
                if (carry)
                {
                    addressBytes[i - 1]++;
                    carry = addressBytes[i - 1] == 0;
                }
            }
            return new IPAddress(addressBytes);
        }

        /// <summary>
        /// Is the same IP address?
        /// </summary>
        public static bool IsSameAddress(this IPAddress address1, IPAddress address2)
        {
            byte[] address1Bytes = address1.GetAddressBytes();
            byte[] address2Bytes = address2.GetAddressBytes();

            // An IPv4 address and an IPv6 address never compare equal here because their lengths
            // differ.
            if (address1Bytes.Length != address2Bytes.Length)
            {
                return false;
            }

            //Can't do foreach because addressBytes isn't a IEnumerable. :(
            for (int i = 0; i < address1Bytes.Length; i++)
            {
                if (address1Bytes[i] != address2Bytes[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
