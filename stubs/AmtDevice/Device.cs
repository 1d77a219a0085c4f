// Stand-in for an Intel AMT device (see Program.cs): its WS-Management service over one store of CIM
// instances, each kept as the element the client reads and writes (class element in the class
// namespace, which is its resource URI; one child element per value). Get, Put, Create, Delete and
// Enumerate/Pull/Release work on that store for any class; Invoke hands the methods to Methods.cs.
// The store starts with the instances of a plain device: a computer system with its power service,
// general settings, firmware version, two network interfaces (wired and wireless), TLS settings (off),
// remote access, 802.1X and Wi-Fi services, power schemes, user consent, KVM, alarm clock, boot
// sources and settings (one-click recovery: HTTPS and WinRE boot; remote erase: secure erase, platform
// erase options and unconfiguring), and its hardware (chassis, board, BIOS, processor, memory, disk).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace AmtDevice
{
    public sealed partial class Device
    {
        private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        private const string Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private const string Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        private const string Wsen = "http://schemas.xmlsoap.org/ws/2004/09/enumeration";
        private const string Wxf = "http://schemas.xmlsoap.org/ws/2004/09/transfer";
        private const string Anonymous = Wsa + "/role/anonymous";
        private const string LocalTlsSettings = "Intel(r) AMT LMS TLS Settings"; // the InstanceID the client reads as the local interface
        private static readonly XNamespace S = Soap, A = Wsa, W = Wsman, N = Wsen, T = Wxf;
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        // A class whose instances an enumeration of its parent class also returns.
        private static readonly Dictionary<string, string> Parents = new Dictionary<string, string>
        {
            ["CIM_EthernetPort"] = "CIM_NetworkPort",
            ["CIM_WiFiPort"] = "CIM_NetworkPort"
        };

        private readonly List<XElement> _store = new List<XElement>();
        private readonly Dictionary<string, List<XElement>> _enumerations = new Dictionary<string, List<XElement>>();
        private readonly object _lock = new object();
        private readonly Guid _uuid;
        private uint _nextHandle;

        public Device(Guid uuid, string user, string password, string hostName, string version)
        {
            _uuid = uuid;
            Realm = "Digest:" + uuid.ToString("N").ToUpperInvariant();
            AdminUser = user;
            _adminDigest = Md5Digest(user, Realm, password);

            XElement system = Add("CIM_ComputerSystem", "CreationClassName", "CIM_ComputerSystem", "Name", "ManagedSystem", "ElementName", "Managed System", "EnabledState", "2");
            XElement power = Service("CIM_PowerManagementService", "Intel(r) AMT Power Management Service");
            string[] powerStates = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "12", "13", "14", "15", "16" };
            Add("CIM_AssociatedPowerManagementService", "ServiceProvided", Epr(power), "UserOfService", Epr(system), "PowerState", "2",
                "AvailableRequestedPowerStates", powerStates);
            Add("CIM_PowerManagementCapabilities", "InstanceID", "Intel(r) AMT:PowerManagementCapabilities", "ElementName", "Intel(r) AMT:PowerManagementCapabilities",
                "PowerChangeCapabilities", new[] { "3", "4", "8" }, "PowerStatesSupported", powerStates);
            Service("IPS_PowerManagementService", "Intel(r) AMT Power Management Service", "OSPowerSavingState", "2");
            Add("AMT_GeneralSettings", "InstanceID", "Intel(r) AMT: General Settings", "ElementName", "Intel(r) AMT: General Settings", "DigestRealm", Realm,
                "HostName", hostName, "DomainName", "", "NetworkInterfaceEnabled", "true", "AMTNetworkEnabled", "1", "PingResponseEnabled", "true",
                "WsmanOnlyMode", "false", "IdleWakeTimeout", "1", "PowerSource", "0", "PreferredAddressFamily", "0", "DHCPv6ConfigurationTimeout", "0",
                "RmcpPingResponseEnabled", "true", "PrivacyLevel", "0", "ThunderboltDockEnabled", "1");
            Add("CIM_SoftwareIdentity", "InstanceID", "AMT FW Core Version", "VersionString", version, "IsEntity", "true");
            Add("CIM_SoftwareIdentity", "InstanceID", "AMT", "VersionString", version, "IsEntity", "true");
            Add("CIM_SoftwareIdentity", "InstanceID", "Flash", "VersionString", version, "IsEntity", "true");
            Service("AMT_SetupAndConfigurationService", "Intel(r) AMT Setup and Configuration Service", "ProvisioningMode", "1", "ProvisioningState", "2",
                "PasswordModel", "1", "ZeroTouchConfigurationEnabled", "false", "EnabledState", "5");
            Service("AMT_AuthorizationService", "Intel(r) AMT Authorization Service", "AllowHttpQopAuthOnly", "1");
            Service("AMT_PublicKeyManagementService", "Intel(r) AMT Public Key Management Service");
            Service("AMT_TimeSynchronizationService", "Intel(r) AMT Time Synchronization Service", "LocalTimeSyncEnabled", "0");
            Service("AMT_UserInitiatedConnectionService", "Intel(r) AMT User Initiated Connection Service", "EnabledState", "32768", "RequestedState", "32768");
            Service("AMT_RemoteAccessService", "Intel(r) AMT Remote Access Service");
            Add("AMT_TLSSettingData", "InstanceID", "Intel(r) AMT 802.3 TLS Settings", "ElementName", "Intel(r) AMT 802.3 TLS Settings", "Enabled", "false",
                "MutualAuthentication", "false", "AcceptNonSecureConnections", "false", "NonSecureConnectionsSupported", "true");
            Add("AMT_TLSSettingData", "InstanceID", LocalTlsSettings, "ElementName", LocalTlsSettings, "Enabled", "false", "MutualAuthentication", "false");
            Add("AMT_TLSProtocolEndpointCollection", "ElementName", "TLSProtocolEndpointInstances Collection");
            Add("AMT_EnvironmentDetectionSettingData", "InstanceID", "Intel(r) AMT Environment Detection Settings", "ElementName", "Intel(r) AMT Environment Detection Settings",
                "DetectionAlgorithm", "0");
            // The client reads three network ports as a wired and a wireless interface.
            LogicalDevice("CIM_EthernetPort", "Intel(r) AMT Ethernet Port 0", "PermanentAddress", "0A0000000001", "EnabledState", "2");
            LogicalDevice("CIM_EthernetPort", "Intel(r) AMT Ethernet Port 1", "PermanentAddress", "0A0000000002", "EnabledState", "2");
            LogicalDevice("CIM_WiFiPort", "Intel(r) AMT WiFi Port 0", "PermanentAddress", "0A0000000002", "EnabledState", "3", "RequestedState", "3", "PortType", "108");
            Add("AMT_EthernetPortSettings", "InstanceID", "Intel(r) AMT Ethernet Port Settings 0", "ElementName", "Intel(r) AMT Ethernet Port Settings",
                "MACAddress", "0a-00-00-00-00-01", "LinkIsUp", "true", "LinkPolicy", new[] { "1", "14" }, "SharedMAC", "true", "SharedStaticIp", "false",
                "SharedDynamicIP", "true", "IpSyncEnabled", "false", "DHCPEnabled", "true", "PhysicalConnectionType", "0");
            Add("AMT_EthernetPortSettings", "InstanceID", "Intel(r) AMT Ethernet Port Settings 1", "ElementName", "Intel(r) AMT Ethernet Port Settings",
                "MACAddress", "0a-00-00-00-00-02", "LinkIsUp", "false", "LinkPolicy", new[] { "1", "14" }, "SharedMAC", "true", "SharedDynamicIP", "true",
                "DHCPEnabled", "true", "WLANLinkProtectionLevel", "1", "PhysicalConnectionType", "3");
            Add("CIM_WiFiEndpoint", "CreationClassName", "CIM_WiFiEndpoint", "Name", "WiFi Endpoint 0", "SystemCreationClassName", "CIM_ComputerSystem",
                "SystemName", "ManagedSystem", "ElementName", "WiFi Endpoint 0", "EnabledState", "3");
            Service("AMT_WiFiPortConfigurationService", "Intel(r) AMT WiFi Port Configuration Service", "localProfileSynchronizationEnabled", "0",
                "UEFIWiFiProfileShareEnabled", "false", "NoHostCsmeSoftwarePolicy", "0");
            Add("IPS_IEEE8021xSettings", "InstanceID", "Intel(r) AMT: 8021X Settings", "ElementName", "Intel(r) AMT: 8021X Settings", "Enabled", "3",
                "AvailableInS0", "true", "PxeTimeout", "0");
            Service("IPS_HTTPProxyService", "Intel(r) AMT HTTP Proxy Service");
            Service("IPS_OptInService", "Intel(r) AMT OptIn Service", "OptInRequired", "1", "OptInState", "0", "CanModifyOptInPolicy", "1",
                "OptInCodeTimeout", "120", "OptInDisplayTimeout", "300");
            Service("IPS_SecIOService", "Intel(r) AMT Security IO Service", "DefaultScreen", "0", "RequestedLanguage", "0");
            Add("IPS_KVMRedirectionSettingData", "InstanceID", "Intel(r) KVM Redirection Settings", "ElementName", "Intel(r) KVM Redirection Settings",
                "EnabledByMEBx", "true", "Is5900PortEnabled", "false", "OptInPolicy", "true", "OptInPolicyTimeout", "120", "SessionTimeout", "10",
                "DefaultScreen", "0", "GrayscalePixelFormatSupported", "true", "ZlibControlSupported", "true");
            Service("AMT_WebUIService", "Intel(r) AMT Web UI Service", "EnabledState", "2", "RequestedState", "2");
            Service("AMT_AlarmClockService", "Intel(r) AMT Alarm Clock Service");
            // The platform: chassis, board, BIOS, processor, memory and disk, each chip or package linked
            // to its logical device (CIM_Realizes).
            XElement chassis = Physical("CIM_Chassis", "Managed System Chassis", "Manufacturer", "Intel Corporation", "Model", "NUC11TNHi5", "Version", "K90634-305",
                "SerialNumber", "G6TN1234567", "ChassisPackageType", "3");
            Add("CIM_ComputerSystemPackage", "Antecedent", Epr(chassis), "Dependent", Epr(system), "PlatformGUID", Program.Hex(uuid.ToByteArray()).ToUpperInvariant());
            Physical("CIM_Card", "Managed System Base Board", "Manufacturer", "Intel Corporation", "Model", "NUC11TNBi5", "Version", "M11904-403",
                "SerialNumber", "BTTN1234567", "CanBeFRUed", "true");
            Add("CIM_BIOSElement", "Name", "Primary BIOS", "SoftwareElementID", "Primary BIOS", "SoftwareElementState", "2", "TargetOperatingSystem", "66",
                "Version", "TNTGL357.0064.2022.0101.1010", "ElementName", "Primary BIOS", "Manufacturer", "Intel Corp.", "PrimaryBIOS", "true",
                "ReleaseDate", new[] { new XElement(XNamespace.Get("http://schemas.dmtf.org/wbem/wscim/1/common") + "Datetime", "2022-01-01T00:00:00Z") });
            Add("CIM_Realizes", "Antecedent", Epr(Physical("CIM_Chip", "CPU 0", "Manufacturer", "Intel(R) Corporation", "Version", "11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz")),
                "Dependent", Epr(LogicalDevice("CIM_Processor", "CPU 0", "Role", "Central", "Family", "205", "UpgradeMethod", "1", "MaxClockSpeed", "4200",
                    "CurrentClockSpeed", "2400", "CPUStatus", "1", "EnabledState", "2")));
            Physical("CIM_PhysicalMemory", "Physical Memory 0", "BankLabel", "BANK 0", "Capacity", "8589934592", "FormFactor", "13", "MemoryType", "26",
                "Speed", "3200", "Manufacturer", "Samsung", "SerialNumber", "1234ABCD", "PartNumber", "M471A1K43DB1-CWE");
            Add("CIM_Realizes", "Antecedent", Epr(Physical("CIM_PhysicalPackage", "MEDIA DEV 0", "Model", "Samsung SSD 980 500GB", "SerialNumber", "S64DNX0R123456")),
                "Dependent", Epr(LogicalDevice("CIM_MediaAccessDevice", "MEDIA DEV 0", "Capabilities", new[] { "4", "10" }, "MaxMediaSize", "500107862", "EnabledState", "2")));
            // Power packages, by the scheme GUIDs the manageability server looks for (base64 of the GUID's bytes).
            string[][] schemes =
            {
                new[] { "12834F94-10FB-DC4F-968E-1E232B0C9065", "Desktop: ON in S0" },
                new[] { "7286ABAC-96B4-48E2-9B9E-9B7DF91C7FD4", "Desktop: ON in S0, S3, S4-5" },
                new[] { "46732273-DC23-2F43-A98A-13D37982D855", "Desktop: ON in S0, ME Wake in S3, S4-5" }
            };
            for (int i = 0; i < schemes.Length; i++)
            {
                Add("AMT_SystemPowerScheme", "InstanceID", "Intel(r) AMT Power Scheme " + i, "ElementName", schemes[i][1],
                    "SchemeGUID", Convert.ToBase64String(new Guid(schemes[i][0]).ToByteArray()), "Description", schemes[i][1]);
            }
            // Boot: one-click recovery enabled (32771), with an HTTPS boot source and a WinRE one from the BIOS.
            Service("CIM_BootService", "Intel(r) AMT Boot Service", "EnabledState", "32771", "RequestedState", "32771");
            foreach (string[] source in new[] { new[] { "Hard-drive", "Hard-Disk" }, new[] { "CD/DVD", "CD/DVD" }, new[] { "PXE", "Network" } })
            {
                Add("CIM_BootSourceSetting", "InstanceID", "Intel(r) AMT: Force " + source[0] + " Boot", "ElementName", "Intel(r) AMT: Force " + source[0] + " Boot",
                    "StructuredBootString", "CIM:" + source[1] + ":1", "BIOSBootString", "", "BootString", "", "FailThroughSupported", "2");
            }
            Add("CIM_BootSourceSetting", "InstanceID", "Intel(r) AMT: Force OCR UEFI HTTPS Boot", "ElementName", "Intel(r) AMT: Force OCR UEFI HTTPS Boot",
                "StructuredBootString", "Intel(r)AMT:OCR-UEFI-Boot-Option-HTTPS:1", "BIOSBootString", "", "BootString", "", "FailThroughSupported", "2");
            Add("CIM_BootSourceSetting", "InstanceID", "Intel(r) AMT: Force OCR UEFI Boot Option 1", "ElementName", "Intel(r) AMT: Force OCR UEFI Boot Option 1",
                "StructuredBootString", "Intel(r)AMT:OCR-UEFI-Boot-Option:1", "BIOSBootString", "Windows Recovery Environment",
                "BootString", "\\EFI\\Microsoft\\Boot\\winre.efi", "Description", "WinRE", "FailThroughSupported", "2");
            Add("CIM_BootConfigSetting", "InstanceID", "Intel(r) AMT: Boot Configuration 0", "ElementName", "Intel(r) AMT: Boot Configuration 0");
            Add("AMT_BootSettingData", "InstanceID", "Intel(r) AMT:BootSettingData 0", "ElementName", "Intel(r) AMT Boot Configuration Settings", "UseSOL", "false",
                "UseSafeMode", "false", "ReflashBIOS", "false", "BIOSSetup", "false", "BIOSPause", "false", "LockPowerButton", "false", "LockResetButton", "false",
                "LockKeyboard", "false", "LockSleepButton", "false", "UserPasswordBypass", "false", "ForcedProgressEvents", "false", "FirmwareVerbosity", "0",
                "ConfigurationDataReset", "false", "IDERBootDevice", "0", "UseIDER", "false", "EnforceSecureBoot", "false", "BootMediaIndex", "0",
                "SecureErase", "false", "PlatformErase", "false", "UefiBootNumberOfParams", "0");
            // Remote erase: secure erase, unconfiguring (ConfigurationDataReset) and the platform erase options as bits (0 platform
            // erase, 2 SSD erase, 6 TPM clear, 25 clearing the BIOS's NVM variables; not 26, reloading the BIOS's golden configuration).
            Add("AMT_BootCapabilities", "InstanceID", "Intel(r) AMT:BootCapabilities 0", "ElementName", "Intel(r) AMT: Boot Capabilities", "IDER", "true", "SOL", "true",
                "BIOSReflash", "true", "BIOSSetup", "true", "BIOSPause", "false", "ForcePXEBoot", "true", "ForceHardDriveBoot", "true", "ForceCDorDVDBoot", "true", "SecureErase", "true",
                "AMTSecureBootControl", "true", "ForceUEFIHTTPSBoot", "true", "ForceUEFIPBABoot", "true", "ForceWinREBoot", "true",
                "PlatformErase", ((1u << 0) | (1u << 2) | (1u << 6) | (1u << 25)).ToString(), "ConfigurationDataReset", "true");
        }

        public string Realm { get; }

        public Guid Uuid => _uuid;

        /// <summary>
        /// The device's name as its general settings hold it, with their domain.
        /// </summary>
        public string HostName
        {
            get
            {
                lock (_lock)
                {
                    XElement settings = Instances(Uri("AMT_GeneralSettings")).First();
                    string domain = Field(settings, "DomainName");
                    return Field(settings, "HostName") + (string.IsNullOrEmpty(domain) ? "" : "." + domain);
                }
            }
        }

        public string AdminUser { get; private set; }

        private string _adminDigest;

        public event Action TlsChanged;

        // Set by CommitChanges (Methods.cs): the TLS certificate with its key, null while TLS is off.
        public X509Certificate2 TlsCertificate { get; private set; }

        public bool TlsMutual { get; private set; }

        public bool AcceptsNonSecure { get; private set; } = true;

        private static string Uri(string cls)
        {
            string schema = cls.StartsWith("CIM_") ? "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/"
                : cls.StartsWith("IPS_") ? "http://intel.com/wbem/wscim/1/ips-schema/1/" : "http://intel.com/wbem/wscim/1/amt-schema/1/";
            return schema + cls;
        }

        private XElement Add(string cls, params object[] fields)
        {
            var instance = new XElement(XNamespace.Get(Uri(cls)) + cls);
            for (int i = 0; i < fields.Length; i += 2) AddField(instance, (string)fields[i], fields[i + 1]);
            _store.Add(instance);
            return instance;
        }

        private XElement Service(string cls, string name, params object[] fields)
        {
            return Add(cls, new object[] { "CreationClassName", cls, "Name", name, "SystemCreationClassName", "CIM_ComputerSystem", "SystemName", "ManagedSystem", "ElementName", name }.Concat(fields).ToArray());
        }

        private XElement LogicalDevice(string cls, string id, params object[] fields)
        {
            return Add(cls, new object[] { "CreationClassName", cls, "DeviceID", id, "SystemCreationClassName", "CIM_ComputerSystem", "SystemName", "ManagedSystem", "ElementName", id }.Concat(fields).ToArray());
        }

        private XElement Physical(string cls, string tag, params object[] fields)
        {
            return Add(cls, new object[] { "CreationClassName", cls, "Tag", tag, "ElementName", tag }.Concat(fields).ToArray());
        }

        // A value is text, a list of texts (one element each) or an endpoint reference.
        private static void AddField(XElement instance, string name, object value)
        {
            XName field = instance.Name.Namespace + name;
            if (value is string[] list) instance.Add(list.Select(v => new XElement(field, v)));
            else if (value is XElement[] reference) instance.Add(new XElement(field, reference));
            else if (value != null) instance.Add(new XElement(field, value));
        }

        private static string Field(XElement instance, string name)
        {
            return instance?.Elements().FirstOrDefault(f => f.Name.LocalName == name)?.Value;
        }

        private static void SetField(XElement instance, string name, object value)
        {
            instance.Elements().Where(f => f.Name.LocalName == name).Remove();
            AddField(instance, name, value);
        }

        private IEnumerable<XElement> Instances(string uri)
        {
            string cls = uri.Substring(uri.LastIndexOf('/') + 1);
            return _store.Where(e => e.Name.NamespaceName == uri || (Parents.TryGetValue(e.Name.LocalName, out string parent) && parent == cls)).ToList();
        }

        private IEnumerable<XElement> Find(string uri, IEnumerable<XElement> selectors)
        {
            var wanted = selectors.Where(s => (string)s.Attribute("Name") != "__cimnamespace").ToList();
            return Instances(uri).Where(e => wanted.All(s => e.Elements().Any(f => f.Name.LocalName == (string)s.Attribute("Name") && Canon(f) == Canon(s))));
        }

        private XElement Resolve(XElement reference)
        {
            XElement parameters = reference?.DescendantsAndSelf().FirstOrDefault(d => d.Name.LocalName == "ReferenceParameters");
            string uri = parameters?.Elements().FirstOrDefault(e => e.Name.LocalName == "ResourceURI")?.Value.Trim();
            if (uri == null) return null;
            var selectors = parameters.Elements().Where(e => e.Name.LocalName == "SelectorSet").Elements().Where(e => e.Name.LocalName == "Selector");
            return Find(uri, selectors).FirstOrDefault();
        }

        // One text for a value: its text, or for an endpoint reference its resource URI and selectors.
        private static string Canon(XElement value)
        {
            XElement parameters = value.DescendantsAndSelf().FirstOrDefault(d => d.Name.LocalName == "ReferenceParameters");
            if (parameters == null) return value.Value.Trim();
            var selectors = parameters.Elements().Where(e => e.Name.LocalName == "SelectorSet").Elements().Where(e => e.Name.LocalName == "Selector");
            return parameters.Elements().FirstOrDefault(e => e.Name.LocalName == "ResourceURI")?.Value.Trim()
                + "{" + string.Join(";", selectors.Select(s => (string)s.Attribute("Name") + "=" + Canon(s)).OrderBy(s => s, StringComparer.Ordinal)) + "}";
        }

        // The key fields of an instance: its InstanceID, else the CIM naming keys it has, else the
        // references of an association, else its ElementName.
        private static IEnumerable<XElement> Keys(XElement instance)
        {
            var fields = instance.Elements().ToList();
            var id = fields.Where(f => f.Name.LocalName == "InstanceID").ToList();
            if (id.Count > 0) return id;
            string[] names = { "CreationClassName", "Name", "SystemCreationClassName", "SystemName", "DeviceID", "PolicyRuleName", "Tag" };
            var keys = fields.Where(f => names.Contains(f.Name.LocalName)).ToList();
            if (keys.Count == 0) keys = fields.Where(f => f.Elements().Any(e => e.Name.LocalName == "ReferenceParameters")).ToList();
            return keys.Count > 0 ? keys : fields.Where(f => f.Name.LocalName == "ElementName").ToList();
        }

        // The endpoint reference of an instance, as the content of a field, a selector or a reply.
        private static XElement[] Epr(XElement instance)
        {
            return new[]
            {
                new XElement(A + "Address", new XAttribute(XNamespace.Xmlns + "a", Wsa), Anonymous),
                new XElement(A + "ReferenceParameters", new XAttribute(XNamespace.Xmlns + "a", Wsa), new XAttribute(XNamespace.Xmlns + "w", Wsman),
                    new XElement(W + "ResourceURI", instance.Name.NamespaceName),
                    new XElement(W + "SelectorSet", Keys(instance).Select(k => new XElement(W + "Selector", new XAttribute("Name", k.Name.LocalName),
                        k.HasElements ? (object)new XElement(A + "EndpointReference", k.Elements()) : k.Value))))
            };
        }

        private static string Describe(XElement instance)
        {
            return instance.Name.LocalName + " (" + string.Join(", ", Keys(instance).Where(k => !k.HasElements && k.Name.LocalName != "CreationClassName" && k.Name.LocalName != "SystemCreationClassName" && k.Name.LocalName != "SystemName").Select(k => k.Value)) + ")";
        }

        private static string Short(string text)
        {
            text = text ?? "(none)";
            return text.Length > 60 ? text.Substring(0, 57) + "..." : text;
        }

        // One line per field that a change gives another value.
        private static void PrintChanges(string what, XElement before, XElement after)
        {
            var names = before.Elements().Concat(after.Elements()).Select(f => f.Name.LocalName).Distinct();
            foreach (string name in names)
            {
                string old = string.Join(",", before.Elements().Where(f => f.Name.LocalName == name).Select(Canon));
                string now = string.Join(",", after.Elements().Where(f => f.Name.LocalName == name).Select(Canon));
                bool secret = name.Contains("Password") || name.Contains("PassPhrase") || name == "PSKValue";
                if (old != now) Console.WriteLine($"   {what}: {name} " + (secret ? "changed" : $"{Short(old)} -> {Short(now)}"));
            }
        }

        /// <summary>
        /// Answers one WS-Management request (a SOAP envelope) with the reply envelope.
        /// </summary>
        public string Handle(string request, out bool fault)
        {
            fault = false;
            lock (_lock)
            {
                XElement envelope = XDocument.Parse(request).Root;
                XElement header = envelope.Element(S + "Header");
                XElement input = envelope.Element(S + "Body")?.Elements().FirstOrDefault();
                string action = header?.Element(A + "Action")?.Value.Trim() ?? "";
                string uri = header?.Element(W + "ResourceURI")?.Value.Trim();
                string messageId = header?.Element(A + "MessageID")?.Value.Trim();
                var selectors = header?.Element(W + "SelectorSet")?.Elements(W + "Selector").ToList() ?? new List<XElement>();
                string verb = action.Substring(action.LastIndexOf('/') + 1);
                Console.WriteLine($"<- {verb} {uri?.Substring(uri.LastIndexOf('/') + 1)}" + (selectors.Count > 0 ? " [" + string.Join(", ", selectors.Select(s => (string)s.Attribute("Name") + "=" + Short(Canon(s)))) + "]" : ""));
                try
                {
                    object body = Dispatch(action, uri, selectors, input);
                    return Envelope(action + "Response", messageId, uri, body);
                }
                catch (Exception ex)
                {
                    var f = ex as WsmanFault ?? new WsmanFault("w:InternalError", ex.GetType().Name + ": " + ex.Message);
                    fault = true;
                    Console.WriteLine("   fault " + f.Subcode + ": " + f.Message);
                    return Envelope(f.Subcode.StartsWith("a:") ? Wsa + "/fault" : "http://schemas.dmtf.org/wbem/wsman/1/wsman/fault", messageId, null,
                        new XElement(S + "Fault",
                            new XElement(S + "Code", new XElement(S + "Value", "s:Sender"), new XElement(S + "Subcode", new XElement(S + "Value", f.Subcode))),
                            new XElement(S + "Reason", new XElement(S + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), f.Message)),
                            new XElement(S + "Detail")));
                }
            }
        }

        private object Dispatch(string action, string uri, List<XElement> selectors, XElement input)
        {
            if (uri == null) throw new WsmanFault("a:DestinationUnreachable", "No resource URI");
            switch (action)
            {
                case Wxf + "/Get":
                    return new XElement(Single(uri, selectors));
                case Wxf + "/Put":
                    {
                        XElement old = Single(uri, selectors);
                        if (input == null) throw new WsmanFault("w:InvalidRepresentation", "No instance given");
                        var instance = new XElement(input);
                        instance.Elements().Where(f => (string)f.Attribute(Xsi + "nil") == "true").Remove();
                        PrintChanges("PUT " + Describe(old), old, instance);
                        if (instance.Name.LocalName == "AMT_BootSettingData") PrintBootParameters(instance);
                        _store[_store.IndexOf(old)] = instance;
                        return new XElement(instance);
                    }
                case Wxf + "/Create":
                    {
                        if (input == null || input.Name.NamespaceName != uri) throw new WsmanFault("w:InvalidRepresentation", "No instance of the resource given");
                        var instance = new XElement(input);
                        instance.Elements().Where(f => (string)f.Attribute(Xsi + "nil") == "true").Remove();
                        if (instance.Elements().Any(f => f.Elements().Any(e => e.Name.LocalName == "ReferenceParameters") && Resolve(f) == null))
                            throw new WsmanFault("w:InvalidParameter", "A reference of the instance points at nothing");
                        if (Find(uri, Keys(instance).Select(k => new XElement(W + "Selector", new XAttribute("Name", k.Name.LocalName), k.Nodes()))).Any())
                            throw new WsmanFault("w:AlreadyExists", "The instance exists");
                        _store.Add(instance);
                        Console.WriteLine("   CREATE " + Describe(instance));
                        return new XElement(T + "ResourceCreated", Epr(instance));
                    }
                case Wxf + "/Delete":
                    {
                        Remove(Single(uri, selectors));
                        return null;
                    }
                case Wsen + "/Enumerate":
                    {
                        XElement filter = input?.Elements().FirstOrDefault(e => e.Name.LocalName == "Filter");
                        var filterSelectors = filter?.Descendants().Where(e => e.Name.LocalName == "Selector").ToList() ?? new List<XElement>();
                        string mode = input?.Elements().FirstOrDefault(e => e.Name.LocalName == "EnumerationMode")?.Value.Trim();
                        XElement associated = filter?.Elements().FirstOrDefault(e => e.Name.LocalName == "AssociatedInstances");
                        var items = (associated != null ? Associated(associated) : Find(uri, filterSelectors)).Select(e =>
                            mode == "EnumerateEPR" ? new XElement(A + "EndpointReference", Epr(e))
                            : mode == "EnumerateObjectAndEPR" ? new XElement(W + "Item", new XElement(e), new XElement(A + "EndpointReference", Epr(e)))
                            : new XElement(e)).ToList();
                        string context = Guid.NewGuid().ToString();
                        _enumerations[context] = items;
                        Console.WriteLine($"   {items.Count} instance(s)");
                        return new XElement(N + "EnumerateResponse", new XElement(N + "EnumerationContext", context));
                    }
                case Wsen + "/Pull":
                case Wsen + "/Release":
                    {
                        string context = input?.Element(N + "EnumerationContext")?.Value.Trim() ?? "";
                        if (!_enumerations.TryGetValue(context, out List<XElement> items)) throw new WsmanFault("n:InvalidEnumerationContext", "Unknown enumeration context");
                        _enumerations.Remove(context);
                        return action.EndsWith("Release") ? null : new XElement(N + "PullResponse", new XElement(N + "Items", items), new XElement(N + "EndOfSequence"));
                    }
                default:
                    if (!action.StartsWith(uri + "/", StringComparison.Ordinal)) throw new WsmanFault("a:ActionNotSupported", "Unknown action " + action);
                    return Invoke(uri, action.Substring(uri.Length + 1), Single(uri, selectors), input ?? new XElement("none"));
            }
        }

        // An association filter: the instances at the other end of the associations (of the class
        // named) that point at the object in the role named, of the result class and role named.
        private IEnumerable<XElement> Associated(XElement filter)
        {
            string Value(string name) => filter.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            bool IsReference(XElement field) => field.Elements().Any(e => e.Name.LocalName == "ReferenceParameters");
            string source = Canon(filter.Elements().First(e => e.Name.LocalName == "Object"));
            string association = Value("AssociationClassName"), role = Value("Role"), result = Value("ResultClassName"), resultRole = Value("ResultRole");
            return _store.Where(a => association == null || a.Name.LocalName == association)
                .Where(a => a.Elements().Any(f => IsReference(f) && (role == null || f.Name.LocalName == role) && Canon(f) == source))
                .SelectMany(a => a.Elements().Where(f => IsReference(f) && Canon(f) != source && (resultRole == null || f.Name.LocalName == resultRole)))
                .Select(Resolve)
                .Where(e => e != null && (result == null || e.Name.LocalName == result || (Parents.TryGetValue(e.Name.LocalName, out string parent) && parent == result)))
                .ToList();
        }

        // An instance goes with the associations that point at it, and what depends on it alone
        // (CIM_ConcreteDependency, such as the 802.1X settings of a Wi-Fi profile).
        private void Remove(XElement instance)
        {
            if (!_store.Remove(instance)) return;
            Console.WriteLine("   DELETE " + Describe(instance));
            string reference = Canon(new XElement("r", Epr(instance)));
            foreach (XElement association in _store.Where(e => e.Elements().Any(f => f.Elements().Any(r => r.Name.LocalName == "ReferenceParameters") && Canon(f) == reference)).ToList())
            {
                Remove(association);
                if (association.Name.LocalName == "CIM_ConcreteDependency") Remove(Resolve(association.Elements().First(f => f.Name.LocalName == "Dependent")));
            }
        }

        private XElement Single(string uri, List<XElement> selectors)
        {
            XElement instance = Find(uri, selectors).FirstOrDefault();
            if (instance != null) return instance;
            if (!Instances(uri).Any()) throw new WsmanFault("a:DestinationUnreachable", "No instance of " + uri);
            throw new WsmanFault("w:InvalidSelectors", "No instance with these selectors");
        }

        private static string Envelope(string action, string relatesTo, string uri, object body)
        {
            return new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XAttribute(XNamespace.Xmlns + "w", Wsman), new XAttribute(XNamespace.Xmlns + "n", Wsen), new XAttribute(XNamespace.Xmlns + "t", Wxf),
                new XElement(S + "Header",
                    new XElement(A + "To", Anonymous),
                    relatesTo == null ? null : new XElement(A + "RelatesTo", relatesTo),
                    new XElement(A + "Action", action),
                    new XElement(A + "MessageID", "uuid:" + Guid.NewGuid()),
                    uri == null ? null : new XElement(W + "ResourceURI", uri)),
                new XElement(S + "Body", body)).ToString(SaveOptions.DisableFormatting);
        }

        private sealed class WsmanFault : Exception
        {
            public WsmanFault(string subcode, string message) : base(message)
            {
                Subcode = subcode;
            }

            public string Subcode { get; }
        }
    }
}
