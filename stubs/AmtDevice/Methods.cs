// Stand-in for an Intel AMT device (see Program.cs): the methods the project's client invokes, each
// computed from what the store holds and kept there: the admin and user access control lists, the
// certificate and key store (trusted roots, certificates, keys given or generated, PKCS#10 requests
// signed with a key the device holds), TLS applied on CommitChanges, the MEBx password (printed),
// the clock, state changes, power state and scheme, HTTP proxies, 802.1X certificates and Wi-Fi
// profiles, alarm clocks, user consent, the boot order and the next boot's configuration (its UEFI
// boot parameters printed), and the certificate CIRA presents (Cira.cs). Return values are the
// firmware's status codes that the client reads (0 success, 2058 duplicate, ...). Keys are RSA, made
// and used with BouncyCastle; the private keys stay in the device, also after their key pair
// instance is deleted, so that a certificate bound to TLS keeps its key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace AmtDevice
{
    public sealed partial class Device
    {
        private const uint Success = 0, InternalError = 1, NotReady = 2, InvalidPassword = 2054, InvalidParameter = 36, InvalidHandle = 2053, Duplicate = 2058,
            PkiMissingKeys = 2060, InvalidKey = 2062, InvalidCert = 2063, CertKeyNotMatch = 2064, Unsupported = 2066, NotFound = 2068;
        private static readonly SecureRandom Random = new SecureRandom();

        private readonly Dictionary<string, RsaPrivateCrtKeyParameters> _keys = new Dictionary<string, RsaPrivateCrtKeyParameters>(); // by modulus
        private long _clockOffset;
        private string _optInCode;
        private string _mebxPassword;

        private static string AclUri => Uri("AMT_AuthorizationService") + "/UserAclEntry";

        private static string Md5Digest(string user, string realm, string password)
        {
            using (var md5 = MD5.Create()) return Program.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(user + ":" + realm + ":" + password)));
        }

        /// <summary>
        /// The digest (hex of MD5 of "user:realm:password") kept for an account, or null.
        /// </summary>
        public string UserDigest(string user)
        {
            lock (_lock)
            {
                if (user == AdminUser) return _adminDigest;
                string digest = Field(Instances(AclUri).FirstOrDefault(e => Field(e, "DigestUsername") == user), "DigestPassword");
                return digest == null ? null : Program.Hex(Convert.FromBase64String(digest));
            }
        }

        private XElement Invoke(string uri, string method, XElement target, XElement input)
        {
            string cls = target.Name.LocalName;
            var output = new XElement(XNamespace.Get(uri) + (method + "_OUTPUT"));
            uint result = InvokeMethod(cls, method, target, input, (name, value) => AddField(output, name, value));
            output.AddFirst(new XElement(output.Name.Namespace + "ReturnValue", result));
            Console.WriteLine($"   {cls}.{method} = {result}");
            return output;
        }

        private uint InvokeMethod(string cls, string method, XElement target, XElement input, Action<string, object> Out)
        {
            string[] Ins(string name) => input.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).ToArray();
            string In(string name) => Ins(name).FirstOrDefault();
            XElement Ref(string name) => input.Elements().FirstOrDefault(e => e.Name.LocalName == name && e.HasElements);
            switch (cls + "." + method)
            {
                case "AMT_AuthorizationService.GetAdminAclEntry":
                    Out("Username", AdminUser);
                    return Success;
                case "AMT_AuthorizationService.GetAdminAclEntryStatus":
                case "AMT_AuthorizationService.GetAdminNetAclEntryStatus":
                    Out("IsDefault", "false");
                    return Success;
                case "AMT_AuthorizationService.SetAdminAclEntryEx":
                    {
                        byte[] digest = Convert.FromBase64String(In("DigestPassword") ?? "");
                        if (string.IsNullOrEmpty(In("Username")) || digest.Length != 16) return InvalidParameter;
                        Console.WriteLine($"   ADMIN {AdminUser} -> {In("Username")}, password changed");
                        AdminUser = In("Username");
                        _adminDigest = Program.Hex(digest);
                        return Success;
                    }
                case "AMT_AuthorizationService.EnumerateUserAclEntries":
                    {
                        var entries = Instances(AclUri).OrderBy(e => uint.Parse(Field(e, "Handle"))).ToList();
                        var page = entries.Skip((int)Math.Max(1, uint.Parse(In("StartIndex") ?? "1")) - 1).Take(50).ToList();
                        Out("TotalCount", entries.Count.ToString());
                        Out("HandlesCount", page.Count.ToString());
                        Out("Handles", page.Select(e => Field(e, "Handle")).ToArray());
                        return Success;
                    }
                case "AMT_AuthorizationService.GetUserAclEntryEx":
                    {
                        XElement entry = Instances(AclUri).FirstOrDefault(e => Field(e, "Handle") == In("Handle"));
                        if (entry == null) return InvalidHandle;
                        Out("DigestUsername", Field(entry, "DigestUsername"));
                        Out("AccessPermission", Field(entry, "AccessPermission"));
                        Out("Realms", entry.Elements().Where(f => f.Name.LocalName == "Realms").Select(f => f.Value).ToArray());
                        return Success;
                    }
                case "AMT_AuthorizationService.AddUserAclEntryEx":
                case "AMT_AuthorizationService.UpdateUserAclEntryEx":
                    {
                        bool add = method.StartsWith("Add");
                        XElement entry = add ? null : Instances(AclUri).FirstOrDefault(e => Field(e, "Handle") == In("Handle"));
                        if (!add && entry == null) return InvalidHandle;
                        if (string.IsNullOrEmpty(In("DigestUsername")) || In("DigestUsername") == AdminUser) return InvalidParameter;
                        if (Instances(AclUri).Any(e => e != entry && Field(e, "DigestUsername") == In("DigestUsername"))) return Duplicate;
                        string handle = add ? (Instances(AclUri).Select(e => uint.Parse(Field(e, "Handle"))).DefaultIfEmpty(0u).Max() + 1).ToString() : In("Handle");
                        var updated = new XElement(XName.Get("UserAclEntry", AclUri));
                        AddField(updated, "Handle", handle);
                        AddField(updated, "DigestUsername", In("DigestUsername"));
                        AddField(updated, "DigestPassword", In("DigestPassword") ?? Field(entry, "DigestPassword"));
                        AddField(updated, "AccessPermission", In("AccessPermission"));
                        AddField(updated, "Realms", Ins("Realms"));
                        if (entry != null) _store[_store.IndexOf(entry)] = updated; else _store.Add(updated);
                        Console.WriteLine($"   USER {handle} {In("DigestUsername")} realms {string.Join(",", Ins("Realms"))} {(add ? "added" : "updated")}");
                        if (add) Out("Handle", handle);
                        return Success;
                    }
                case "AMT_AuthorizationService.RemoveUserAclEntry":
                    {
                        XElement entry = Instances(AclUri).FirstOrDefault(e => Field(e, "Handle") == In("Handle"));
                        if (entry == null) return InvalidHandle;
                        _store.Remove(entry);
                        Console.WriteLine($"   USER {In("Handle")} {Field(entry, "DigestUsername")} removed");
                        return Success;
                    }
                case "AMT_PublicKeyManagementService.AddTrustedRootCertificate":
                case "AMT_PublicKeyManagementService.AddCertificate":
                    {
                        byte[] blob = Convert.FromBase64String(In("CertificateBlob") ?? "");
                        X509Certificate2 certificate;
                        try { certificate = new X509Certificate2(blob); }
                        catch (CryptographicException) { return InvalidCert; }
                        string text = Convert.ToBase64String(blob);
                        bool root = method == "AddTrustedRootCertificate";
                        XElement existing = Instances(Uri("AMT_PublicKeyCertificate")).FirstOrDefault(e => Field(e, "X509Certificate") == text);
                        if (existing != null)
                        {
                            Out("CreatedCertificate", Epr(existing));
                            return Duplicate;
                        }
                        XElement created = Add("AMT_PublicKeyCertificate", "ElementName", "Intel(r) AMT Certificate", "InstanceID", "Intel(r) AMT Certificate: Handle: " + _nextHandle++,
                            "X509Certificate", text, "TrustedRootCertficate", root ? "true" : "false", "Issuer", certificate.Issuer, "Subject", certificate.Subject, "ReadOnlyCertificate", "false");
                        Console.WriteLine($"   CERTIFICATE {Field(created, "InstanceID")}: {certificate.Subject}{(root ? ", trusted root" : "")}{(_keys.ContainsKey(Modulus(blob)) ? ", with its key" : "")}");
                        Out("CreatedCertificate", Epr(created));
                        return Success;
                    }
                case "AMT_PublicKeyManagementService.AddKey":
                    {
                        RsaPrivateCrtKeyParameters key;
                        try
                        {
                            var s = RsaPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(In("KeyBlob") ?? "")) ?? throw new FormatException());
                            key = new RsaPrivateCrtKeyParameters(s.Modulus, s.PublicExponent, s.PrivateExponent, s.Prime1, s.Prime2, s.Exponent1, s.Exponent2, s.Coefficient);
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is InvalidCastException || ex is FormatException) { return InvalidKey; }
                        return AddKeyPair(key, Out, "CreatedKey");
                    }
                case "AMT_PublicKeyManagementService.GenerateKeyPair":
                    {
                        int length = int.Parse(In("KeyLength") ?? "0");
                        if (In("KeyAlgorithm") != "0" || (length != 2048 && length != 3072)) return Unsupported;
                        var generator = new RsaKeyPairGenerator();
                        generator.Init(new KeyGenerationParameters(Random, length));
                        RsaPrivateCrtKeyParameters key;
                        do key = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
                        while (!Full(key));
                        return AddKeyPair(key, Out, "KeyPair");
                    }
                case "AMT_PublicKeyManagementService.GeneratePKCS10RequestEx":
                    {
                        XElement pair = Resolve(Ref("KeyPair"));
                        if (pair == null) return NotFound;
                        var publicKey = RsaPublicKeyStructure.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(Field(pair, "DERKey"))));
                        if (!_keys.TryGetValue(publicKey.Modulus.ToString(16), out RsaPrivateCrtKeyParameters key)) return PkiMissingKeys;
                        CertificationRequestInfo info;
                        try { info = new Pkcs10CertificationRequest(Convert.FromBase64String(In("NullSignedCertificateRequest") ?? "")).GetCertificationRequestInfo(); }
                        catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is FormatException || ex is InvalidCastException) { return InvalidParameter; }
                        if (!(PublicKeyFactory.CreateKey(info.SubjectPublicKeyInfo) is RsaKeyParameters requested) || !requested.Modulus.Equals(key.Modulus)) return CertKeyNotMatch;
                        string algorithm = In("SigningAlgorithm") == "0" ? "SHA1WITHRSA" : "SHA256WITHRSA";
                        ISigner signer = SignerUtilities.GetSigner(algorithm);
                        signer.Init(true, key);
                        byte[] data = info.GetDerEncoded();
                        signer.BlockUpdate(data, 0, data.Length);
                        var signed = new CertificationRequest(info, new AlgorithmIdentifier(algorithm.StartsWith("SHA1") ? PkcsObjectIdentifiers.Sha1WithRsaEncryption : PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance), new DerBitString(signer.GenerateSignature()));
                        Console.WriteLine($"   SIGNED REQUEST for {info.Subject} with {Field(pair, "InstanceID")}");
                        Out("SignedCertificateRequest", Convert.ToBase64String(signed.GetDerEncoded()));
                        return Success;
                    }
                case "AMT_SetupAndConfigurationService.CommitChanges":
                    ApplyTls();
                    return Success;
                case "AMT_SetupAndConfigurationService.SetMEBxPassword":
                    if (string.IsNullOrEmpty(In("Password"))) return InvalidParameter;
                    _mebxPassword = In("Password");
                    Console.WriteLine($"   MEBX PASSWORD {_mebxPassword}");
                    return Success;
                case "AMT_SetupAndConfigurationService.GetUuid":
                    Out("UUID", Convert.ToBase64String(_uuid.ToByteArray()));
                    return Success;
                case "AMT_TimeSynchronizationService.GetLowAccuracyTimeSynch":
                    Out("Ta0", (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _clockOffset).ToString());
                    return Success;
                case "AMT_TimeSynchronizationService.SetHighAccuracyTimeSynch":
                    _clockOffset = long.Parse(In("Tm1") ?? "0") - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    Console.WriteLine($"   CLOCK set to {DateTimeOffset.FromUnixTimeSeconds(long.Parse(In("Tm1") ?? "0")):u}");
                    return Success;
                case "CIM_PowerManagementService.RequestPowerStateChange":
                    {
                        XElement system = Resolve(Ref("ManagedElement"));
                        if (system == null || system.Name.LocalName != "CIM_ComputerSystem") return InvalidParameter;
                        string systemRef = Canon(new XElement("r", Epr(system)));
                        XElement association = Instances(Uri("CIM_AssociatedPowerManagementService")).FirstOrDefault(e => Canon(e.Elements().First(f => f.Name.LocalName == "UserOfService")) == systemRef);
                        string requested = In("PowerState");
                        if (association == null || !association.Elements().Any(f => f.Name.LocalName == "AvailableRequestedPowerStates" && f.Value == requested)) return Unsupported;
                        // Sleep, hibernate and off stay as asked (a graceful off ends off); a cycle or a reset ends on.
                        string state = requested == "12" ? "8" : requested == "13" ? "6" : new[] { "2", "3", "4", "6", "7", "8" }.Contains(requested) ? requested : "2";
                        Console.WriteLine($"   POWER {Field(association, "PowerState")} -> {state} (asked {requested})");
                        // A boot (on from another state, a cycle, a reset) leaves the BIOS's last boot status: success, no error.
                        if (state == "2" && (requested != "2" || Field(association, "PowerState") != "2")) SetField(Instances(Uri("AMT_BootSettingData")).First(), "BIOSLastStatus", new[] { "0", "0" });
                        SetField(association, "PowerState", state);
                        SetField(association, "RequestedPowerState", requested);
                        return Success;
                    }
                case "IPS_PowerManagementService.RequestOSPowerSavingStateChange":
                    Console.WriteLine($"   OS POWER SAVING {Field(target, "OSPowerSavingState")} -> {In("OSPowerSavingState")}");
                    SetField(target, "OSPowerSavingState", In("OSPowerSavingState"));
                    return Success;
                case "AMT_SystemPowerScheme.SetPowerScheme":
                    {
                        XElement system = Instances(Uri("CIM_ComputerSystem")).First();
                        foreach (XElement current in Instances(Uri("CIM_ElementSettingData")).Where(e => Resolve(e.Elements().FirstOrDefault(f => f.Name.LocalName == "SettingData"))?.Name.LocalName == cls))
                        {
                            _store.Remove(current);
                        }
                        Add("CIM_ElementSettingData", "ManagedElement", Epr(system), "SettingData", Epr(target), "IsCurrent", "1");
                        Console.WriteLine($"   POWER SCHEME -> {Field(target, "ElementName")}");
                        return Success;
                    }
                case "IPS_HTTPProxyService.AddProxyAccessPoint":
                    {
                        var proxies = Instances(Uri("IPS_HTTPProxyAccessPoint")).ToList();
                        if (string.IsNullOrEmpty(In("AccessInfo"))) return InvalidParameter;
                        if (proxies.Any(p => Field(p, "AccessInfo") == In("AccessInfo"))) return Duplicate;
                        int number = proxies.Select(p => int.Parse(Field(p, "Priority"))).DefaultIfEmpty(0).Max() + 1;
                        Add("IPS_HTTPProxyAccessPoint", "CreationClassName", "IPS_HTTPProxyAccessPoint", "Name", "Intel(r) AMT HTTP Proxy Access Point " + number,
                            "SystemCreationClassName", "CIM_ComputerSystem", "SystemName", "ManagedSystem", "ElementName", "Intel(r) AMT HTTP Proxy Access Point " + number,
                            "AccessInfo", In("AccessInfo"), "InfoFormat", In("InfoFormat"), "Port", In("Port"), "NetworkDnsSuffix", In("NetworkDnsSuffix"), "Priority", number.ToString());
                        Console.WriteLine($"   PROXY {In("AccessInfo")}:{In("Port")} for {In("NetworkDnsSuffix")}");
                        return Success;
                    }
                case "IPS_IEEE8021xSettings.SetCertificates":
                    {
                        XElement issuer = Resolve(Ref("ServerCertificateIssuer")), client = Resolve(Ref("ClientCertificate"));
                        if ((Ref("ServerCertificateIssuer") != null && issuer == null) || (Ref("ClientCertificate") != null && client == null)) return NotFound;
                        SetCredentials(target, client, issuer);
                        Console.WriteLine($"   802.1X certificates: root {Field(issuer, "Subject") ?? "(none)"}, client {Field(client, "Subject") ?? "(none)"}");
                        return Success;
                    }
                case "AMT_WiFiPortConfigurationService.AddWiFiSettings":
                    {
                        XElement endpoint = Resolve(Ref("WiFiEndpoint"));
                        XElement settings = Embedded(Ref("WiFiEndpointSettingsInput")), ieee = Embedded(Ref("IEEE8021xSettingsInput"));
                        if (endpoint == null || settings == null || Field(settings, "InstanceID") == null) return InvalidParameter;
                        if (Instances(settings.Name.NamespaceName).Any(e => Field(e, "InstanceID") == Field(settings, "InstanceID") || Field(e, "ElementName") == Field(settings, "ElementName"))) return Duplicate;
                        _store.Add(settings);
                        Out("WiFiEndpointSettings", Epr(settings));
                        if (ieee != null)
                        {
                            if (Field(ieee, "InstanceID") == null) AddField(ieee, "InstanceID", "Intel(r) AMT:IEEE 802.1x Settings " + Field(settings, "ElementName"));
                            Instances(ieee.Name.NamespaceName).Where(e => Field(e, "InstanceID") == Field(ieee, "InstanceID")).ToList().ForEach(e => _store.Remove(e));
                            _store.Add(ieee);
                            SetCredentials(ieee, Resolve(Ref("ClientCredential")), Resolve(Ref("CACredential")));
                            Add("CIM_ConcreteDependency", "Antecedent", Epr(settings), "Dependent", Epr(ieee));
                            Out("IEEE8021xSettings", Epr(ieee));
                        }
                        Console.WriteLine($"   WIFI PROFILE {Field(settings, "ElementName")}: SSID {Field(settings, "SSID")}, authentication {Field(settings, "AuthenticationMethod")}, priority {Field(settings, "Priority")}{(ieee != null ? ", 802.1X" : "")}");
                        return Success;
                    }
                case "AMT_AlarmClockService.AddAlarm":
                    {
                        XElement alarm = Embedded(Ref("AlarmTemplate"));
                        if (alarm == null || Field(alarm, "InstanceID") == null || Field(alarm, "StartTime") == null) return InvalidParameter;
                        if (Instances(alarm.Name.NamespaceName).Any(e => Field(e, "InstanceID") == Field(alarm, "InstanceID"))) return Duplicate;
                        if (Field(alarm, "ElementName") == null) AddField(alarm, "ElementName", Field(alarm, "InstanceID"));
                        _store.Add(alarm);
                        Console.WriteLine($"   ALARM {Field(alarm, "InstanceID")} at {Field(alarm, "StartTime")}, every {Field(alarm, "Interval") ?? "(once)"}");
                        Out("AlarmClock", Epr(alarm));
                        return Success;
                    }
                // User consent: a start shows a new six-digit code on the screen (printed here), the
                // right code allows the session, a cancel ends it.
                case "IPS_OptInService.StartOptIn":
                    if (Field(target, "OptInState") != "0") return NotReady;
                    _optInCode = Random.Next(1000000).ToString("D6");
                    SetField(target, "OptInState", "2");
                    Console.WriteLine($"   USER CONSENT code {_optInCode} shown on screen {Field(Instances(Uri("IPS_SecIOService")).FirstOrDefault(), "DefaultScreen") ?? "0"}");
                    return Success;
                case "IPS_OptInService.SendOptInCode":
                    if (Field(target, "OptInState") != "1" && Field(target, "OptInState") != "2") return NotReady;
                    if (!uint.TryParse(In("OptInCode"), out uint code) || code != uint.Parse(_optInCode))
                    {
                        Console.WriteLine($"   USER CONSENT wrong code {In("OptInCode")}");
                        return InvalidPassword;
                    }
                    SetField(target, "OptInState", "3");
                    Console.WriteLine("   USER CONSENT given");
                    return Success;
                case "IPS_OptInService.CancelOptIn":
                    if (Field(target, "OptInState") == "0") return NotReady;
                    SetField(target, "OptInState", "0");
                    _optInCode = null;
                    Console.WriteLine("   USER CONSENT cancelled");
                    return Success;
                // Boot: the order of the boot configuration (its sources, first to last) and the
                // configuration the next boot takes (role 1: that boot only).
                case "CIM_BootConfigSetting.ChangeBootOrder":
                    {
                        var sources = input.Elements().Where(e => e.Name.LocalName == "Source").Select(Resolve).ToList();
                        if (sources.Contains(null)) return InvalidParameter;
                        string config = Canon(new XElement("r", Epr(target)));
                        Instances(Uri("CIM_OrderedComponent")).Where(e => Canon(e.Elements().First(f => f.Name.LocalName == "GroupComponent")) == config).ToList().ForEach(e => _store.Remove(e));
                        for (int i = 0; i < sources.Count; i++) Add("CIM_OrderedComponent", "GroupComponent", Epr(target), "PartComponent", Epr(sources[i]), "AssignedSequence", (i + 1).ToString());
                        Console.WriteLine($"   BOOT ORDER {Field(target, "InstanceID")} -> {(sources.Count == 0 ? "(none)" : string.Join(", ", sources.Select(e => Field(e, "InstanceID"))))}");
                        return Success;
                    }
                case "CIM_BootService.SetBootConfigRole":
                    {
                        XElement config = Resolve(Ref("BootConfigSetting"));
                        if (config == null || In("Role") == null) return InvalidParameter;
                        string service = Canon(new XElement("r", Epr(target)));
                        Instances(Uri("CIM_ElementSettingData")).Where(e => Canon(e.Elements().First(f => f.Name.LocalName == "ManagedElement")) == service).ToList().ForEach(e => _store.Remove(e));
                        Add("CIM_ElementSettingData", "ManagedElement", Epr(target), "SettingData", Epr(config), "IsNext", In("Role") == "0" ? "1" : "2", "IsNextSingleUse", In("Role") == "1" ? "1" : "2");
                        Console.WriteLine($"   BOOT CONFIG ROLE {Field(config, "InstanceID")} -> {In("Role")}");
                        return Success;
                    }
                case "AMT_WiFiPortConfigurationService.DeleteAllITProfiles":
                    foreach (XElement profile in Instances(Uri("CIM_WiFiEndpointSettings"))) Remove(profile);
                    Console.WriteLine("   WIFI PROFILES removed");
                    return Success;
                default:
                    if (method == "RequestStateChange" && target.Elements().Any(f => f.Name.LocalName == "EnabledState"))
                    {
                        Console.WriteLine($"   STATE {Describe(target)}: {Field(target, "EnabledState")} -> {In("RequestedState")}");
                        SetField(target, "EnabledState", In("RequestedState"));
                        SetField(target, "RequestedState", In("RequestedState"));
                        return Success;
                    }
                    throw new WsmanFault("a:ActionNotSupported", "The device does not carry out " + cls + "." + method);
            }
        }

        // The UEFI boot parameters of boot settings, one line each: type-length-value records (vendor
        // and type 16 bits, length 32 bits, little-endian), a text (the recovery image's URL, an EFI
        // path) or a number.
        private static void PrintBootParameters(XElement settings)
        {
            byte[] data = Convert.FromBase64String(Field(settings, "UefiBootParametersArray") ?? "");
            for (int at = 0; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                int length = BitConverter.ToInt32(data, at + 4);
                string value = length > 4 ? Encoding.ASCII.GetString(data, at + 8, length) : BitConverter.ToUInt32(data.Skip(at + 8).Take(length).Concat(new byte[4]).Take(4).ToArray(), 0).ToString();
                Console.WriteLine($"   BOOT PARAMETER {BitConverter.ToUInt16(data, at + 2)}: {value}");
            }
        }

        private uint AddKeyPair(RsaPrivateCrtKeyParameters key, Action<string, object> Out, string output)
        {
            string der = Convert.ToBase64String(new RsaPublicKeyStructure(key.Modulus, key.PublicExponent).GetDerEncoded());
            XElement existing = Instances(Uri("AMT_PublicPrivateKeyPair")).FirstOrDefault(e => Field(e, "DERKey") == der);
            if (existing != null)
            {
                Out(output, Epr(existing));
                return Duplicate;
            }
            _keys[key.Modulus.ToString(16)] = key;
            XElement created = Add("AMT_PublicPrivateKeyPair", "ElementName", "Intel(r) AMT Key", "InstanceID", "Intel(r) AMT Key: Handle: " + _nextHandle++, "DERKey", der);
            Console.WriteLine($"   KEY {Field(created, "InstanceID")}: RSA {key.Modulus.BitLength} bits");
            Out(output, Epr(created));
            return Success;
        }

        // Mono's TLS refuses an RSA key whose numbers have a leading zero byte: such a key is made again.
        private static bool Full(RsaPrivateCrtKeyParameters key)
        {
            int length = key.Modulus.ToByteArrayUnsigned().Length;
            return key.Exponent.ToByteArrayUnsigned().Length == length
                && new[] { key.P, key.Q, key.DP, key.DQ, key.QInv }.All(n => n.ToByteArrayUnsigned().Length == length / 2);
        }

        private static string Modulus(byte[] certificate)
        {
            return new X509CertificateParser().ReadCertificate(certificate).GetPublicKey() is RsaKeyParameters key ? key.Modulus.ToString(16) : "";
        }

        // The credential contexts that bind certificates to 802.1X settings: the client certificate
        // and the root that must have issued the server's certificate.
        private void SetCredentials(XElement settings, XElement client, XElement root)
        {
            string settingsRef = Canon(new XElement("r", Epr(settings)));
            foreach (XElement context in Instances(Uri("CIM_CredentialContext")).Where(e => Canon(e.Elements().First(f => f.Name.LocalName == "ElementProvidingContext")) == settingsRef))
            {
                _store.Remove(context);
            }
            foreach (XElement certificate in new[] { root, client }.Where(c => c != null))
            {
                Add("CIM_CredentialContext", "ElementInContext", Epr(certificate), "ElementProvidingContext", Epr(settings));
            }
        }

        // An instance given as a method parameter: its fields, in the namespace of its class.
        private static XElement Embedded(XElement parameter)
        {
            XNamespace ns = parameter?.Elements().FirstOrDefault()?.Name.Namespace;
            if (ns == null) return null;
            var instance = new XElement(ns + ns.NamespaceName.Substring(ns.NamespaceName.LastIndexOf('/') + 1), parameter.Elements().Where(f => (string)f.Attribute(Xsi + "nil") != "true"));
            return instance;
        }

        // CommitChanges: the network interface's TLS settings and the certificate that a TLS credential
        // context binds, with the key the device holds for it, become the TLS port's.
        private void ApplyTls()
        {
            XElement remote = Instances(Uri("AMT_TLSSettingData")).First(e => Field(e, "InstanceID") != LocalTlsSettings);
            XElement context = Instances(Uri("AMT_TLSCredentialContext")).FirstOrDefault();
            XElement certificate = context == null ? null : Resolve(context.Elements().FirstOrDefault(f => f.Name.LocalName == "ElementInContext"));
            bool enabled = Field(remote, "Enabled") == "true";
            TlsCertificate = enabled && certificate != null ? WithKey(Convert.FromBase64String(Field(certificate, "X509Certificate"))) : null;
            TlsMutual = TlsCertificate != null && Field(remote, "MutualAuthentication") == "true";
            AcceptsNonSecure = TlsCertificate == null || Field(remote, "AcceptNonSecureConnections") == "true";
            Console.WriteLine(TlsCertificate != null
                ? $"   TLS on with {TlsCertificate.Subject}{(TlsMutual ? ", mutual" : "")}{(AcceptsNonSecure ? ", non-secure port open" : ", TLS only")}"
                : enabled ? "   TLS asked for, but no bound certificate with a key: TLS off" : "   TLS off");
            TlsChanged?.Invoke();
        }

        private X509Certificate2 WithKey(byte[] der)
        {
            var certificate = new X509CertificateParser().ReadCertificate(der);
            if (!_keys.TryGetValue(Modulus(der), out RsaPrivateCrtKeyParameters key)) return null;
            var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("tls", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, "device".ToCharArray(), Random);
                return new X509Certificate2(stream.ToArray(), "device", X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// Mutual TLS: the client's certificate must be issued by a trusted root of the store.
        /// </summary>
        public bool TrustsClient(System.Security.Cryptography.X509Certificates.X509Certificate presented)
        {
            lock (_lock)
            {
                if (presented == null)
                {
                    Console.WriteLine("Refused a TLS client without a certificate");
                    return false;
                }
                var client = new X509CertificateParser().ReadCertificate(presented.GetRawCertData());
                if (IssuedByTrustedRoot(client)) return true;
                Console.WriteLine("Refused a TLS client certificate no trusted root issued: " + client.SubjectDN);
                return false;
            }
        }

        /// <summary>
        /// CIRA: the certificate, with its key, that the device presents to the management presence
        /// server, once a user-initiated interface is enabled; null before.
        /// </summary>
        public X509Certificate2 CiraCertificate()
        {
            lock (_lock)
            {
                if (Instances(Uri("AMT_UserInitiatedConnectionService")).All(e => Field(e, "EnabledState") == "32768")) return null;
                return Instances(Uri("AMT_PublicKeyCertificate"))
                    .Where(e => Field(e, "TrustedRootCertficate") == "false" && (Field(e, "Subject") ?? "").Contains("Intel(R) Client Setup Certificate"))
                    .Select(e => Convert.FromBase64String(Field(e, "X509Certificate")))
                    .Where(der => IssuedByTrustedRoot(new X509CertificateParser().ReadCertificate(der)))
                    .Select(WithKey).LastOrDefault(c => c != null);
            }
        }

        private bool IssuedByTrustedRoot(Org.BouncyCastle.X509.X509Certificate client)
        {
            foreach (XElement root in Instances(Uri("AMT_PublicKeyCertificate")).Where(e => Field(e, "TrustedRootCertficate") == "true"))
            {
                var issuer = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(Field(root, "X509Certificate")));
                if (!client.IssuerDN.Equivalent(issuer.SubjectDN)) continue;
                try
                {
                    client.Verify(issuer.GetPublicKey());
                    return true;
                }
                catch (GeneralSecurityException)
                {
                }
            }
            return false;
        }
    }
}
