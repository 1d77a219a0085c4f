/*
 * Holds an AMT profile's network addressing: the DHCP versus shared static IP choice plus optional
 * address strings. Each address setter parses its text with IPAddress.TryParse and throws
 * ArgumentException on failure. Validate checks only the DHCP/static flag pair and collects
 * failures into an OperationResult. IsTheSame compares all stored fields and the version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class IPSettings : ConfigurationItem
    {
        private const float VersionNumber = 1.0F; //version supported by mesh and vpro
        /// <summary>
        /// Backing fields keep the text exactly as the caller wrote it, not a normalized form of
        /// the parsed address.
        /// </summary>
        private string _IPAddress;
        private string _SubnetMask;
        private string _DefaultGateway;
        private string _PrimaryDNS;
        private string _SecondaryDNS;

        /// <summary>
        /// The defaults, DHCPEnabled true and SharedStaticIp false, form a combination that
        /// Validate accepts.
        /// </summary>
        public bool DHCPEnabled = true;
        public bool SharedStaticIp;

        public IPAddressSource Source;

        public string IP
        {
            get { return _IPAddress; }
            set
            {
                // A null or empty value is ignored and the previous address stays in place, so
                // these setters cannot clear a field back to null.
                if ((value != null) && (value != string.Empty))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(value, out ip))
                        throw new ArgumentException("Invalid IP Address", nameof(value));

                    _IPAddress = value;
                }
            }
        }

        public string SubnetMask
        {
            get { return _SubnetMask; }
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(value, out ip))
                        throw new ArgumentException("Invalid Subnet Mask", nameof(value));

                    // Beyond parsing, the mask's address bytes are turned into a binary string
                    // that must pass CommonUtils.IsValidSubnetMask; a parseable address it rejects
                    // throws the same message.
                    if (!CommonUtils.IsValidSubnetMask(CommonUtils.GetBinaryStringFromByteArray(ip.GetAddressBytes())))
                        throw new ArgumentException("Invalid Subnet Mask", nameof(value));

                    _SubnetMask = value;
                }
            }
        }

        public string DefaultGateway
        {
            get { return _DefaultGateway; }
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(value, out ip))
                        throw new ArgumentException("Invalid Default Gateway", nameof(value));

                    _DefaultGateway = value;
                }
            }
        }

        public string PrimaryDNS
        {
            get { return _PrimaryDNS; }
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(value, out ip))
                        throw new ArgumentException("Invalid Primary DNS", nameof(value));

                    _PrimaryDNS = value;
                }
            }
        }

        public string SecondaryDNS
        {
            get { return _SecondaryDNS; }
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(value, out ip))
                        throw new ArgumentException("Invalid Secondary DNS", nameof(value));

                    _SecondaryDNS = value;
                }
            }
        }

        public override float GetVersion()
        {
            return VersionNumber;
        }

        public override OperationResult Validate()
        {
            var OR = new OperationResult {Success = true};
            var ErrorList = new List<string>();

            // Exactly one of the two flags must be true: true/false and false/true pass, while
            // true/true and false/false add the error.
            if ((DHCPEnabled && SharedStaticIp) ||
                (!DHCPEnabled && !SharedStaticIp))
                ErrorList.Add("DHCP and Static IP settings cannot be simoultaneously enabled / disabled");

            if (ErrorList.Any())
            {
                OR.Success = false;
                // Result carries the list of messages and Message joins them with newlines; with a
                // single rule the list holds at most one entry.
                OR.Result = ErrorList;
                OR.Message = string.Join("\n", ErrorList);
            }

            return OR;
        }

        public static bool IsTheSame(IPSettings ip1, IPSettings ip2)
        {
            if (ip1 == null && ip2 == null)
                return true;

            if (ip1 != null && ip2 != null)
            {
                // Addresses are compared as strings, so two spellings of the same address, such as
                // "::1" and "0:0:0:0:0:0:0:1", count as different.
                if (ip1.IP != ip2.IP)
                    return false;

                if (ip1.SubnetMask != ip2.SubnetMask)
                    return false;

                if (ip1.DefaultGateway != ip2.DefaultGateway)
                    return false;

                if (ip1.PrimaryDNS != ip2.PrimaryDNS)
                    return false;

                if (ip1.SecondaryDNS != ip2.SecondaryDNS)
                    return false;

                if (ip1.GetVersion() != ip2.GetVersion())
                    return false;

                if (ip1.DHCPEnabled != ip2.DHCPEnabled)
                    return false;

                if (ip1.SharedStaticIp != ip2.SharedStaticIp)
                    return false;

                // Source is compared too, although Validate places no rule on it.
                if (ip1.Source != ip2.Source)
                    return false;

                return true;
            }

            return false;
        }
    }
}
