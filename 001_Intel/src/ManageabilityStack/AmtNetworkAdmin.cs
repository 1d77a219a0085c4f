/*
 * Reads and writes an AMT device's network settings over WS-Management through a WsManCore client.
 * AmtNetworkAdmin counts the CIM_NetworkPort instances to decide how many AmtNetworkAdminInterface
 * objects to create and which become Wired and Wireless. It also handles general settings (host OS
 * FQDN, host and domain name, ping response) by getting AMT_GeneralSettings, changing fields and
 * putting it back. Each AmtNetworkAdminInterface reads the AMT_EthernetPortSettings instance at
 * its Handle's position into a cached InterfaceDescriptorGetType. SetInterfaceSettings writes
 * settings to the instance picked by a fixed instance ID and clears that cache. IPv4 addresses
 * move between dotted strings and uint values with the first octet in the most significant byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Intel.Manageability;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;
using IWSManClient = Intel.Manageability.WSManagement.IWSManClient;

namespace ManageabilityStack
{
    /// <summary>
    /// Result of GetInterfaceSettings; the same cached object is handed to every later caller until
    /// SetInterfaceSettings clears the cache, so changes a caller makes to it are seen by others.
    /// </summary>
    public class InterfaceDescriptorGetType
    {
        /// <summary>
        /// Used to describe the general purpose and properties of this
        /// Interface Admin Descriptor entry.
        /// </summary>
        public string HardwareAddressDescription { get; set; }
        
        /// <summary>
        /// MAC address is a string in the following format:
        /// XX:XX:XX:XX:XX:XX where each XX represents an 8-bit hexadecimal number.
        /// The MAC address is read only by eIC and can be used to uniquely identify
        /// the physical network interface.
        /// </summary>
        public string MACAddress { get; set; }

        /// <summary>
        /// This parameter can define the MAC address sharing mode of this interface.
        /// </summary>
        public InterfaceModeType InterfaceMode { get; set; }

        /// <summary>
        /// This parameter can define the default link policy for this interface.
        /// </summary>
        public byte LinkPolicy { get; set; }

        /// <summary>
        /// This parameter enables DHCP for this interface.
        /// </summary>
        public bool DhcpEnabled { get; set; }    
    
        /// <summary>
        /// This element is only present for interface descriptors that
        /// are IPv4 capable.
        /// </summary>
        public IPv4ParametersType IPv4Parameters { get;  set; }
    }

    /// <summary>
    /// GetInterfaceSettings fills each address through IPv4AddressToUint, so an absent,
    /// multi-valued or unparsable field is left at 0.
    /// </summary>
    public class IPv4ParametersType
    {
        /// <summary>
        /// The local IP address for this
        /// interface expressed in network byte order.
        /// </summary>
        public uint LocalAddress { get;  set; }

        /// <summary>
        /// The subnet mask for the
        /// local IP address expressed in network byte
        /// order where each bit in the mask indicates to
        /// the IP stack whether the corresponding bits
        /// in the IP address should be included part or
        /// excluded when determining a network ID.
        /// </summary>
        public uint SubnetMask { get; set; }

        /// <summary>
        /// The address of the default gateway on the IP
        /// subnet to which this interface is attached.
        /// This address is expressed in network byte
        /// order.
        /// </summary>
        public uint DefaultGatewayAddress { get; set; }

        /// <summary>
        /// The primary DNS server
        ///  address.
        /// </summary>
        public uint PrimaryDnsAddress { get; set; }

        /// <summary>
        /// The secondary
        /// DNS server address.
        /// </summary>
        public uint SecondaryDnsAddress { get; set; }
    }    

    /// <summary>
    /// SetInterfaceSettings reads LinkPolicy and IPv4Parameters from this type.
    /// </summary>
    public class InterfaceDescriptorSetType
    {
        /// <summary>
        /// This parameter defines the MAC address sharing mode
        /// of this interface.
        /// </summary>
        public InterfaceModeType InterfaceMode { get; set; }
        /// <summary>
        /// This parameter can define the default link policy for 
        /// this interface.
        /// </summary>
        public byte LinkPolicy { get; set; }
        /// <summary>
        /// This element is only present for interface descriptors 
        /// that are IPv4 capable. If it is null, DHCP is used.
        /// </summary>
        public IPv4ParametersType IPv4Parameters { get; set; }
    }

    public class AmtNetworkAdmin
    {
        /// <summary>
        /// Every remote call in this class goes through WsMan.Client, and failures are reported
        /// through WsMan.WsmanException.
        /// </summary>
        private readonly WsManCore WsMan;

        /// <summary>
        /// First sized to the port count and then replaced in the switch; for a count other than 1,
        /// 2 or 3 it keeps that length with null entries, and Wired and Wireless stay null.
        /// </summary>
        public AmtNetworkAdminInterface[] interfaces;
        public AmtNetworkAdminInterface Wired;
        public AmtNetworkAdminInterface Wireless;

        /// <summary>
        /// These are compared with the number of enumerated network ports, not used as flags.
        /// </summary>
        const int WiredOnly = 1;
        const int WirelessOnly = 2;
        const int WiredAndWireless = 3;

        // GetHostOSFQDN cache handling
        private string HostOSFQDNCache = null;

        public AmtNetworkAdmin(WsManCore wsman)
        {
            // A null wsman is rejected before any remote enumeration takes place.
            if (wsman == null)
            {
                throw new NullReferenceException("wsman");
            }
            WsMan = wsman;

            // Construction performs a remote enumeration, so a communication failure surfaces from
            // the constructor.
            var networkPorts = CIM_NetworkPort.Enumerate(WsMan.Client);
            interfaces = new AmtNetworkAdminInterface[networkPorts.Count];
            // Traced: one port gives a Wired interface with handle 0, two ports give a single
            // Wireless interface with handle 0, and three ports give Wired with handle 0 and
            // Wireless with handle 1.
            switch (networkPorts.Count)
            {
                case WiredOnly:
                    interfaces = new AmtNetworkAdminInterface[1];
                    interfaces[0] = new AmtNetworkAdminInterface(WsMan, 0);
                    Wired = interfaces[0];
                    break;
                case WirelessOnly:
                    interfaces = new AmtNetworkAdminInterface[1];
                    interfaces[0] = new AmtNetworkAdminInterface(WsMan, 0);
                    Wireless = interfaces[0];
                    break;
                case WiredAndWireless:
                    interfaces = new AmtNetworkAdminInterface[2];
                    interfaces[0] = new AmtNetworkAdminInterface(WsMan, 0);
                    Wired = interfaces[0];
                    interfaces[1] = new AmtNetworkAdminInterface(WsMan, 1);
                    Wireless = interfaces[1];
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Returns SUCCESS on every path that does not throw; errors come out as rethrown
        /// exceptions.
        /// </summary>
        public AmtCallStatus GetHostOSFQDN( out string HostOSFQDN )
        {
            HostOSFQDN = string.Empty;

            // Once a value is cached it is returned without a remote call.
            if ( HostOSFQDNCache != null )
            {
                HostOSFQDN = HostOSFQDNCache;

                return ( AmtCallStatus.SUCCESS );
            }

            // If no settings cached, cache them first.
            try
            {
                // If the device reports no HostOSFQDN, the cache stays null, HostOSFQDN becomes
                // null rather than empty, and the next call queries again.
                RefreshDomainNameCache();

                HostOSFQDN = HostOSFQDNCache;

                return (AmtCallStatus.SUCCESS);
            }
            catch (Exception ex)
            {
                WsMan.WsmanException(ex);
                // A bare throw rethrows the original exception with its stack after it has been
                // reported.
                throw;
            }
        }

        /// <summary>
        /// Reads the general settings and refreshes the cached host OS FQDN.
        /// </summary>
        private void RefreshDomainNameCache()
        {
            // The full settings object is read first so that the other methods' Put writes back
            // its unchanged fields together with the edited ones.
            var settings = new AMT_GeneralSettings(WsMan.Client);
            settings.Get();
            HostOSFQDNCache = settings.HostOSFQDNExist ? settings.HostOSFQDN : null;
        }

        /// <summary>
        /// Reads, edits and writes in one call; the host OS FQDN cache is not touched here.
        /// </summary>
        public AmtCallStatus SetHostDomainName( string hostname, string domainName )
        {
            try
            {
                var settings = new AMT_GeneralSettings(WsMan.Client);
                settings.Get();
                settings.HostName = hostname;
                settings.DomainName = domainName;
                settings.Put(true);
            }
            catch (Exception ex)
            {
                WsMan.WsmanException(ex);
                throw;
            }            
            return (AmtCallStatus.SUCCESS);
        }

        /// <summary>
        /// Queries the device on every call; nothing is cached.
        /// </summary>
        public bool GetPingResponse()
        {
            try
            {
                var settings = new AMT_GeneralSettings(WsMan.Client);
                settings.Get();
                return settings.PingResponseEnabled;
            }
            catch (Exception ex)
            {
                WsMan.WsmanException(ex);
                throw;
            }
        }

        public AmtCallStatus SetPingResponse(bool enabled)
        {
            try
            {
                var settings = new AMT_GeneralSettings(WsMan.Client);
                settings.Get();
                settings.PingResponseEnabled = enabled;
                settings.Put(true);
                return (AmtCallStatus.SUCCESS);
            }
            catch (Exception ex)
            {
                WsMan.WsmanException(ex);
                throw;
            }
        }
    }

    public class AmtNetworkAdminInterface
    {
        /// <summary>
        /// Zero-based position into the enumerated AMT_EthernetPortSettings list used by
        /// GetInterfaceSettings; SetInterfaceSettings does not use it.
        /// </summary>
        public uint Handle { get; }

        private readonly WsManCore WsMan;

        /// <summary>
        /// Filled only by a successful GetInterfaceSettings; a null result is not cached and is
        /// retried on the next call.
        /// </summary>
        private InterfaceDescriptorGetType GetInterfaceSettingsCache = null;

        /// <summary>
        /// SetInterfaceSettings compares these with each instance's InstanceID, which is
        /// case-sensitive.
        /// </summary>
        public static readonly string WiredInstanceId = "Intel(r) AMT Ethernet Port Settings 0";
        public static readonly string WirelessInstanceId = "Intel(r) AMT Ethernet Port Settings 1";

        public AmtNetworkAdminInterface(WsManCore wsman, uint interfaceHandle)
        {
            if (wsman == null)
            {
                throw new NullReferenceException("wsman");
            }
            WsMan = wsman;
            Handle = interfaceHandle;
        }

        private uint IPv4AddressToUint(string addr)
        {
            if (!IPAddress.TryParse(addr, out IPAddress ip))
            {
                return 0;
            }
            
            return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.GetAddressBytes(), 0));
        }
        private string UIntToIPv4Address(uint addr)
        {
            return new IPAddress((uint)IPAddress.NetworkToHostOrder((int)addr)).ToString();
        }

        /// <summary>
        /// Untyped enumeration: the resource URI comes from the type's XmlType namespace, and each
        /// returned element is deserialized into a CimObject so that fields can be tested by name.
        /// </summary>
        private CimObject[] Enumerate(Type t)
        {
            XmlTypeAttribute[] xmlTypeAttributes = (XmlTypeAttribute[])t.GetCustomAttributes(typeof(XmlTypeAttribute), false);
            // A type without an XmlType attribute, or a missing client, gives null rather than an
            // empty array.
            if (xmlTypeAttributes == null || xmlTypeAttributes.Length == 0)
            {
                return null;
            }
            Uri classNamespace = new Uri(xmlTypeAttributes[0].Namespace);
            IWSManClient client = WsMan.Client;
            if (client == null)
            {
                return null;
            }
            XmlElement[] node = null;
            try
            {
                // An enumeration failure is swallowed, so the caller gets an empty array instead
                // of an exception.
                node = client.Enumerate(classNamespace, null, null);
            }
            catch (Exception)
            {
            }
            ArrayList al = new ArrayList();
            if (node != null)
            {
                for (int i = 0; i < node.Length; i++)
                {
                    CimObject cimObj = new CimObject(CimData.GetClassNameFromNamespace(classNamespace.ToString()),
                        classNamespace.ToString());
                    cimObj.Deserialize(node[i].OuterXml);
                    al.Add(cimObj);
                }
            }
            return (CimObject[])al.ToArray(typeof(CimObject));
        }

        public InterfaceDescriptorGetType GetInterfaceSettings()
        {
            // If we have cached the settings, return this cache
            if (GetInterfaceSettingsCache != null)
                return (GetInterfaceSettingsCache);

            // The untyped objects are used so that optional fields can be checked with
            // ContainsField before they are read.
            CimObject[] cimObjects = Enumerate(typeof(AMT_EthernetPortSettings));                    
            if (cimObjects == null || cimObjects.Length == 0)
            {
                return null;
            }
            CimObject cimObj;
            try
            {
                // A Handle past the end of the list throws IndexOutOfRangeException, which is
                // turned into a null result.
                cimObj = cimObjects[Handle];
            }
            catch (Exception)
            {
                return null;
            }
            InterfaceDescriptorGetType type = new InterfaceDescriptorGetType
            {
                IPv4Parameters = new IPv4ParametersType()
            };
            // Only fields with exactly one value are converted; otherwise the address stays 0.
            if (cimObj.ContainsField("IPAddress") && cimObj["IPAddress"].Length == 1)
            {
                type.IPv4Parameters.LocalAddress = IPv4AddressToUint(cimObj["IPAddress"][0]);
            }
            if (cimObj.ContainsField("SubnetMask") && cimObj["SubnetMask"].Length == 1)
            {
                type.IPv4Parameters.SubnetMask = IPv4AddressToUint(cimObj["SubnetMask"][0]);
            }
            if (cimObj.ContainsField("DefaultGateway") && cimObj["DefaultGateway"].Length == 1)
            {
                type.IPv4Parameters.DefaultGatewayAddress = IPv4AddressToUint(cimObj["DefaultGateway"][0]);
            }
            if (cimObj.ContainsField("PrimaryDNS") && cimObj["PrimaryDNS"].Length == 1)
            {
                type.IPv4Parameters.PrimaryDnsAddress = IPv4AddressToUint(cimObj["PrimaryDNS"][0]);
            }
            if (cimObj.ContainsField("SecondaryDNS") && cimObj["SecondaryDNS"].Length == 1)
            {
                type.IPv4Parameters.SecondaryDnsAddress = IPv4AddressToUint(cimObj["SecondaryDNS"][0]);
            }
            if (cimObj.ContainsField("MACAddress") && cimObj["MACAddress"].Length == 1)
            {
                type.MACAddress = cimObj["MACAddress"][0];
            }
            // DHCP counts as enabled only for a single value equal to "true", ignoring case;
            // anything else reads as false.
            if (cimObj.ContainsField("DHCPEnabled") && cimObj["DHCPEnabled"].Length == 1 && String.Equals(cimObj["DHCPEnabled"][0], "true", StringComparison.OrdinalIgnoreCase))
            {
                type.DhcpEnabled = true;
            }
            else
            {
                type.DhcpEnabled = false;
            }
            // The interface is reported as wireless if the instance has a WLANLinkProtectionLevel
            // field or if this is handle 1.
            if (cimObj.ContainsField("WLANLinkProtectionLevel") || Handle == 1)
            {
                type.HardwareAddressDescription = "Wireless";
            }
            else
            {
                type.HardwareAddressDescription = "Wired";
            }
            // The same single-value "true" test decides between shared and separate MAC
            // addressing.
            if (cimObj.ContainsField("SharedMAC") && cimObj["SharedMAC"].Length == 1 && String.Equals(cimObj["SharedMAC"][0], "true", StringComparison.OrdinalIgnoreCase))
            {
                type.InterfaceMode = InterfaceModeType.SHARED_MAC_ADDRESS;
            }
            else
            {
                type.InterfaceMode = InterfaceModeType.SEPARATE_MAC_ADDRESS;
            }
            GetInterfaceSettingsCache = type;
            return (GetInterfaceSettingsCache);
        }

        /// <summary>
        /// The port is chosen by networkPortType and not by Handle. Any other port type, or no
        /// instance matching the ID, returns SUCCESS without writing anything.
        /// </summary>
        public AmtCallStatus SetInterfaceSettings(InterfaceDescriptorSetType descriptor, NetworkPortType networkPortType, bool IpSyncEnabled = false)
        {
            string instanceId;
            if (networkPortType == NetworkPortType.Wired)
            {
                instanceId = WiredInstanceId;
            }
            else if (networkPortType == NetworkPortType.Wireless)
            {
                instanceId = WirelessInstanceId;
            }
            else
            {
                return (AmtCallStatus.SUCCESS);
            }
            var settings = AMT_EthernetPortSettings.Enumerate(WsMan.Client).FirstOrDefault(id => id.InstanceID.Equals(instanceId));
            if (settings == null)
                return (AmtCallStatus.SUCCESS);

            // The link policy is written only when the instance already reports one; for example,
            // a LinkPolicy of 15 is sent as { 1, 14 }.
            if (settings.LinkPolicyExist)
                settings.LinkPolicy = GetLinkPolicyArray(descriptor.LinkPolicy);
            
            // A null IPv4Parameters selects DHCP. The static address fields are removed, and IP
            // sync and shared static IP are turned off where the instance supports them.
            if (descriptor.IPv4Parameters == null)
            {
                settings.RemoveIPAddress();
                settings.RemoveSubnetMask();
                settings.RemoveDefaultGateway();
                settings.RemovePrimaryDNS();
                settings.RemoveSecondaryDNS();
                settings.DHCPEnabled = true;
                if (settings.IpSyncEnabledExist)
                {
                    settings.IpSyncEnabled = false;
                }
                if (settings.SharedStaticIpExist)
                {
                    settings.SharedStaticIp = false;
                }
            }
            else if (IpSyncEnabled)
            {
                // IP sync mode ignores the descriptor's addresses: DHCP is off, IpSyncEnabled and
                // SharedStaticIp are set where supported, and the static fields are removed.
                settings.DHCPEnabled = false;
                if (settings.IpSyncEnabledExist)
                {
                    settings.IpSyncEnabled = true;
                }
                if (settings.SharedStaticIpExist)
                {
                    settings.SharedStaticIp = true;
                }
                settings.RemoveIPAddress();
                settings.RemoveSubnetMask();
                settings.RemoveDefaultGateway();
                settings.RemovePrimaryDNS();
                settings.RemoveSecondaryDNS();
            }
            else
            {
                settings.IPAddress = UIntToIPv4Address(descriptor.IPv4Parameters.LocalAddress);
                settings.SubnetMask = UIntToIPv4Address(descriptor.IPv4Parameters.SubnetMask);
                settings.DefaultGateway = UIntToIPv4Address(descriptor.IPv4Parameters.DefaultGatewayAddress);
                settings.PrimaryDNS = UIntToIPv4Address(descriptor.IPv4Parameters.PrimaryDnsAddress);
                settings.SecondaryDNS = UIntToIPv4Address(descriptor.IPv4Parameters.SecondaryDnsAddress);
                settings.DHCPEnabled = false;
                if (settings.IpSyncEnabledExist)
                {
                    settings.IpSyncEnabled = false;
                }
            }

            // All changes go out in one Put; if it throws, the exception propagates and the cache
            // is left as it was.
            settings.Put(true);
            // Clearing the cache after a successful write makes the next GetInterfaceSettings read
            // the new values from the device.
            GetInterfaceSettingsCache = null;  // free cache

            return (AmtCallStatus.SUCCESS);
        }

        /// <summary>
        /// A policy value is included only when all of its bits are set in policy. For example, 15
        /// gives { 1, 14 }, 3 gives { 1 } because 14 also needs bits 2 and 3, and 255 gives all
        /// four values.
        /// </summary>
        static byte[] GetLinkPolicyArray(byte policy)
        {
            List<byte> list = new List<byte>();
            byte[] LinkPolicies = new byte[] { 1, 14, 16, 224 };
            for (int i = 0; i < LinkPolicies.Length; i++)
            {
                if ((policy & LinkPolicies[i]) == LinkPolicies[i])
                {
                    list.Add(LinkPolicies[i]);
                }
            }
            return list.ToArray();
        }
    }

    public class EnvironmentDetectionType
    {
        /// <summary>
        /// A list of local domain suffixes
        /// </summary>
        public string[] LocalDomains { get; set; }

        /// <summary>
        /// This uint variable is included for future use
        /// </summary>
        public uint ExternalCircuitBreakerPolicy { get; set; }

        /// <summary>
        /// This variable is included for future use
        /// </summary>
        public bool ExternalCircuitBreakerPolicySpecified { get; set; }
    }
}
