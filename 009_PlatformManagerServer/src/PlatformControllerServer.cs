/*
 * Hosts the platform manager: reads settings.txt, loads or creates a TLS certificate, and then
 * starts package, runtime, site and network services. Init must run before Start, because Start
 * fills in the storage paths of the managers that Init creates and opens networking only when
 * ReadSettings produced a certificate. After Start, two background paths drive the server. A
 * two-minute timer deploys newer signed packages over older runtimes and sites. A file watcher on
 * settings.txt raises OnResetMessage ten seconds after the last write. Debug fans each message out
 * to the network manager, to subscribers and to the optional rotating log file.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.ServerSettings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PlatformManagerServer {
    /// <summary>
    /// Owns the managers and the configuration they share. The public fields are filled by
    /// ReadSettings and Start, and the managers read them back through the instance passed to their
    /// constructors.
    /// </summary>
    public class PlatformControllerServer {
        /// <summary>
        /// Raised by Debug for each message, after any network event is sent and before the message
        /// is logged to file.
        /// </summary>
        public delegate void DebugHandler(PlatformControllerServer sender, NetworkManager.EventSeverity type, string message);
        /// <summary>
        /// Raised on the settings-update thread, not the caller's thread, once settings.txt has
        /// been stable for the hold period.
        /// </summary>
        public delegate void ResetHandler(PlatformControllerServer sender);

        public event DebugHandler OnDebugMessage;
        public event ResetHandler OnResetMessage;

        /// <summary>
        /// Client certificate hashes taken from allowedclientcert lines, trimmed and with all
        /// spaces removed, so a hash copied as spaced hex pairs is stored as one run of characters.
        /// </summary>
        public List<string> AllowedClientCertHash = new List<string>();
        /// <summary>
        /// Package certificate hashes from allowedpackagecert lines, normalised the same way as the
        /// client hashes.
        /// </summary>
        public List<string> AllowedPackageHash = new List<string>();

        public PackageManager PackageManager;
        public RuntimeManager RuntimeManager;
        public NetworkManager NetworkManager;
        public SiteManager SiteManager;
        public bool Closing;
        public X509Certificate2 Certificate;
        public int Port;
        public string EmaHostname;
        public bool LocalOnly;
        public string UpdatePath;
        public bool RunningAsService;
        public bool NoUpdate;
        public string PackagePath;
        public string RuntimePath;
        public bool AutoUpdate;
        public bool AutoPush;
        public bool AutoDeployOnce;
        /// <summary>
        /// Defaults to true and stays true unless a requestselfupdate line sets a value other than
        /// "1" or "true".
        /// </summary>
        public bool RequestSelfUpdate = true;
        public bool WebSiteManagement = true;
        public System.Threading.Timer UpdateTimer;
        public string LikelyExternalHostname;
        public IPAddress LikelyExternalAddress;
        public PlatformManagerAutomator Automator;
        /// <summary>
        /// Both protocol sets are computed once, when the type is first used, and are shared by
        /// every instance.
        /// </summary>
        public static SecurityProtocolType SupportedSecurityProtocol = CommonUtils.GetSupportedSecurityProtocolType(true);
        public static SslProtocols SupportedSslProtocol = CommonUtils.GetSupportedSslProtocolType(true);

        /// <summary>
        /// Common name given to the self-signed root that GenerateAndStoreDefaultTlsCertificate
        /// creates.
        /// </summary>
        private const string rootCertName = "EmaPlatformManagerRoot";
        /// <summary>
        /// Name used both when issuing the default TLS certificate and when
        /// TryLoadDefaultTlSCertificate matches FriendlyName.
        /// </summary>
        private const string tlsCertName = "EmaPlatformManagerTls";

        /// <summary>
        /// A "value" of 0 means the setting was never read from the file. SetDosSetting never
        /// stores 0 itself, so once a key appears its feature becomes enabled.
        /// </summary>
        private const int DisabledValue = 0;

        private static object LogFileLock = new object();
        private static FileInfo LogFile = null;
        /// <summary>
        /// Limit compared against file length plus message characters. A logmaxsize line replaces
        /// it, and an unparsable value leaves 0.
        /// </summary>
        private static int LogFileMaxSize = 500000;

        /// <summary>
        /// Each protection setting is a small table with the keys min, max, default and value.
        /// SetDosSetting writes "value" clamped to [min, max], and PlatformManagerSettings reads
        /// it.
        /// </summary>
        private readonly Dictionary<string, int> _rateLimiterWinSizeInMilliSeconds = new Dictionary<string, int>
        {
            { "min", 100 },
            { "max", 3600000},
            { "default", 200},
            { "value", 0}
        };

        /// <summary>
        /// Idle timeout in milliseconds applied to connections that have not authenticated. The
        /// minimum and the default are both 5000.
        /// </summary>
        private readonly Dictionary<string, int> _unauthTCPConnectionIdleTimeoutInMilliSeconds = new Dictionary<string, int>
        {
            { "min", 5000 },
            { "max", 3600000},
            { "default", 5000},
            { "value", 0}
        };

        /// <summary>
        /// Rate limit used before authentication. It only takes effect together with a nonzero
        /// window size.
        /// </summary>
        private readonly Dictionary<string, int> _rateLimiterPMServerBeforeAuthentication = new Dictionary<string, int>
        {
            { "min", 1 },
            { "max", 1000000},
            { "default", 20},
            { "value", 0}
        };

        /// <summary>
        /// Rate limit used after authentication. Like the before-auth limit, it needs a nonzero
        /// window size.
        /// </summary>
        private readonly Dictionary<string, int> _rateLimiterPMServerAfterAuthentication = new Dictionary<string, int>
        {
            { "min", 1 },
            { "max", 1000000},
            { "default", 20},
            { "value", 0}
        };

        /// <summary>
        /// Connection-count limit. A nonzero value turns on EnableConnectionCountChecker.
        /// </summary>
        private readonly Dictionary<string, int> _connCountCheckerPMServer = new Dictionary<string, int>
        {
            { "min", 1 },
            { "max", 1000000},
            { "default", 20},
            { "value", 0}
        };

        private SecuritySettings _platformManagerSettings;

        /// <summary>
        /// Built on first access and cached, so later changes to the tables are not seen by this
        /// property. Each Enable flag is true only when its values are above zero. For example, a
        /// window of 200 with a before-auth count of 0 leaves the before-auth limiter disabled.
        /// </summary>
        public SecuritySettings PlatformManagerSettings
        {
            get
            {
                return _platformManagerSettings ?? (_platformManagerSettings = new SecuritySettings
                {
                    PlatformManagerConnCountChecker = _connCountCheckerPMServer["value"],
                    RateLimiterWinSizeInMilliSeconds = _rateLimiterWinSizeInMilliSeconds["value"],
                    PlatformManagerAfterAuthRateLimiter = _rateLimiterPMServerAfterAuthentication["value"],
                    PlatformManagerBeforeAuthRateLimiter = _rateLimiterPMServerBeforeAuthentication["value"],
                    UnauthTcpConnectionIdleTimeoutInMilliSeconds = _unauthTCPConnectionIdleTimeoutInMilliSeconds["value"],
                    EnableUnauthTcpConnectionIdleTimeout = _unauthTCPConnectionIdleTimeoutInMilliSeconds["value"] > DisabledValue,
                    EnableConnectionCountChecker = _connCountCheckerPMServer["value"] > DisabledValue,
                    EnablePlatformManagerBeforeAuthRateLimiter = _rateLimiterWinSizeInMilliSeconds["value"] > DisabledValue
                    && _rateLimiterPMServerBeforeAuthentication["value"] > DisabledValue,
                    EnablePlatformManagerAfterAuthRateLimiter = _rateLimiterWinSizeInMilliSeconds["value"] > DisabledValue
                    && _rateLimiterPMServerAfterAuthentication["value"] > DisabledValue
                });
            }
        }

        /// <summary>
        /// Does nothing until ReadSettings has set LogFile from a log line. The lock serialises
        /// rotation and append across threads.
        /// </summary>
        public static void LogToFile(string message) {
            if (LogFile == null) return;
            lock (LogFileLock) {
                // Rotation keeps one backup. With LogFileMaxSize 500000, a 499990-byte file plus a
                // 20-character message rotates first. The size check counts characters, not UTF-8
                // bytes, so the file can slightly exceed the limit. LogFile is refreshed first so
                // the check sees the current file size.
                try { LogFile.Refresh(); } catch (Exception) { }
                // Rotation happens only when the file exists and the message would push it past
                // the limit.
                if (File.Exists(LogFile.FullName) && ((LogFile.Length + message.Length) > LogFileMaxSize)) {
                    string logFileBackup = LogFile.FullName + "1";
                    // The backup name inserts "Ex" before the extension, so C:\logs\pm.txt becomes
                    // C:\logs\pmEx.txt. A name with no extension gets "1" appended. Any older
                    // backup is deleted first so the move can succeed.
                    if (string.IsNullOrEmpty(LogFile.Extension) == false) logFileBackup = LogFile.FullName.Substring(0, LogFile.FullName.Length - LogFile.Extension.Length) + "Ex" + LogFile.Extension;
                    try { File.Delete(logFileBackup); } catch (Exception) { }
                    try { File.Move(LogFile.FullName, logFileBackup); } catch (Exception) { }
                }

                // Each entry is a local timestamp, " - ", the message and CRLF. Write failures are
                // swallowed so logging never throws to callers.
                try { File.AppendAllText(LogFile.FullName, DateTime.Now.ToString() + " - " + message + "\r\n", System.Text.Encoding.UTF8); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Installs process-wide HTTPS settings through ServicePointManager, so every outbound
        /// HttpWebRequest in the process uses this instance's callback and protocol set.
        /// </summary>
        public PlatformControllerServer(bool RunningAsService) {
            this.RunningAsService = RunningAsService;
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallbackSink;
            ServicePointManager.SecurityProtocol = SupportedSecurityProtocol;
        }

        /// <summary>
        /// ReadSettings runs first because it loads WebSiteManagement and can throw on a missing or
        /// invalid EMA hostname, which stops Init before any manager is created. NetworkManager is
        /// not created here; Start does that.
        /// </summary>
        public void Init() {
            Debug(NetworkManager.EventSeverity.Information, "Read settings");
            ReadSettings();
            Debug(NetworkManager.EventSeverity.Information, "setup packagemanager");
            PackageManager = new PackageManager(this);
            Debug(NetworkManager.EventSeverity.Information, "Setup runtime manager");
            RuntimeManager = new RuntimeManager(this);
            Debug(NetworkManager.EventSeverity.Information, "Setup sitemanager");
            // SiteManager is created only when web-site management is on and the check succeeds.
            // Otherwise it stays null, and Start and the update timer skip all site work.
            if (WebSiteManagement && SiteManager.Check()) SiteManager = new SiteManager(this);
            Debug(NetworkManager.EventSeverity.Information, "Setup platformmanager automator");
            Automator = new PlatformManagerAutomator(this);
            Debug(NetworkManager.EventSeverity.Information, "done");
        }

        /// <summary>
        /// Parses settings.txt from the executable's folder as key=value lines. Keys are
        /// case-insensitive and values are used as written. If the file cannot be read, the method
        /// returns before the hostname check and certificate load, so Certificate stays null and
        /// Start opens no network listener.
        /// </summary>
        public void ReadSettings() {
            string certHash = null;
            string[] settings = null;

            DirectoryInfo ExeDirectory = new FileInfo(Application.ExecutablePath).Directory;
            try {
                settings = File.ReadAllLines(Path.Combine(ExeDirectory.FullName, "settings.txt"), Encoding.UTF8);
            }
            catch (Exception) { }
            if (settings == null) return;

            foreach (string line in settings) {
                string[] keyValue = line.Split('=');
                // A line must split into exactly two parts, so a value that itself contains '=' is
                // ignored along with comments and blank lines.
                if (keyValue.Length != 2) continue;
                string key = keyValue[0].ToLower();
                string value = keyValue[1];

                if (key.Equals("certhash")) {
                    certHash = value;
                } else if (key.Equals("port")) {
                    // TryParse writes Port directly, so an unparsable port leaves 0. Start then
                    // clears the firewall rule instead of opening one.
                    int.TryParse(value, out Port);
                } else if (key.Equals("localonly")) {
                    // Boolean keys accept "1" or "true" in any case. Any other value, including
                    // "yes", sets false.
                    LocalOnly = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("autoupdate")) {
                    AutoUpdate = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("autopush")) {
                    AutoPush = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("autodeployonce")) {
                    AutoDeployOnce = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("packagepath")) {
                    PackagePath = value;
                } else if (key.Equals("runtimepath")) {
                    RuntimePath = value;
                } else if (key.Equals("allowedclientcert")) {
                    // Repeated lines accumulate, so several client hashes can be allowed at once.
                    AllowedClientCertHash.Add(value.Trim().Replace(" ", ""));
                } else if (key.Equals("allowedpackagecert")) {
                    AllowedPackageHash.Add(value.Trim().Replace(" ", ""));
                } else if (key.Equals("logmaxsize")) {
                    int.TryParse(value, out LogFileMaxSize);
                } else if (key.Equals("requestselfupdate")) {
                    RequestSelfUpdate = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("websitemanagement")) {
                    WebSiteManagement = (value == "1") || (string.Compare(value, "true", true) == 0);
                } else if (key.Equals("emahostname")) {
                    EmaHostname = value;
                } else if (key.Equals("log")) {
                    // An unusable path, or a folder that cannot be created, sets LogFile to null,
                    // which turns file logging off.
                    try {
                        LogFile = new FileInfo(value);
                        if (LogFile.Directory.Exists == false) {
                            try { Directory.CreateDirectory(LogFile.Directory.FullName); } catch (Exception) { }
                        }
                        if (LogFile.Directory.Exists == false) { LogFile = null; }
                    } catch (Exception) { }
                } else {
                    // Unknown keys fall through to the protection settings, which ignore anything
                    // they do not recognise.
                    ReadDosSettings(key, value);
                }
            }

            // These checks run after every line has been read, so the hostname can appear anywhere
            // in the file.
            if (string.IsNullOrEmpty(EmaHostname)) {
                throw new ArgumentException("EMA Hostname must be specified.");
            }

            try {
                // Building an https URI is used only as a syntax test. A value such as "bad host"
                // fails and is reported as invalid.
                var _ = new UriBuilder("https", EmaHostname).Uri;
            }
            catch (Exception) {
                throw new ArgumentException("EMA Hostname is invalid.");
            }

            // An explicit certhash takes priority and throws if not found. Only without it is the
            // named default certificate loaded, or created and loaded.
            if (certHash != null) {
                Certificate = TryLoadTlsCertificateByHash(certHash);
                Debug(NetworkManager.EventSeverity.Information, "Loaded specified TLS certificate from settings file");
            }
            else {
                // If generation succeeds but the second lookup still finds nothing, Certificate
                // remains null and Start skips the firewall and networking.
                Certificate = TryLoadDefaultTlSCertificate();
                if (Certificate != null) {
                    Debug(NetworkManager.EventSeverity.Information, "Loaded default TLS certificate");
                }
                else {
                    GenerateAndStoreDefaultTlsCertificate();
                    Certificate = TryLoadDefaultTlSCertificate();
                    Debug(NetworkManager.EventSeverity.Information, "Generated default TLS certificate");
                }
            }
        }

        /// <summary>
        /// Clamps a settings value into the table. An unparsable or zero input gives the default,
        /// so "abc" with the rate window yields 200. Below min gives min, so "-5" or "50" for the
        /// window yields 100. Above max gives max, so "9999999" for the idle timeout yields
        /// 3600000.
        /// </summary>
        public static void SetDosSetting(IDictionary<string, int> setting, string value) {
            int.TryParse(value, out var input);
            if (input == DisabledValue) {
                setting["value"] = setting["default"];
                return;
            }
            if (input < setting["min"]) {
                setting["value"] = setting["min"];
                return;
            }
            if (input > setting["max"]) {
                setting["value"] = setting["max"];
                return;
            }
            setting["value"] = input;
        }

        /// <summary>
        /// The key arrives lower-cased from ReadSettings, so the case labels are lower case. Each
        /// applied value is logged, but only if a log line came earlier in the file, because
        /// LogFile is set while reading.
        /// </summary>
        private void ReadDosSettings(string key, string value) {
            switch (key) {
                    case "ratelimiterwinsizeinmilliseconds":
                        SetDosSetting(_rateLimiterWinSizeInMilliSeconds, value);
                        LogToFile($"RateLimiterWinSizeInMilliSeconds set to {_rateLimiterWinSizeInMilliSeconds["value"]}");
                        break;
                    case "unauthtcpconnectionidletimeoutinmilliseconds":
                        SetDosSetting(_unauthTCPConnectionIdleTimeoutInMilliSeconds, value);
                        LogToFile($"UnauthTCPConnectionIdleTimeoutInMilliSeconds set to {_unauthTCPConnectionIdleTimeoutInMilliSeconds["value"]}");
                        break;
                    case "ratelimiterpmserverbeforeauthentication":
                        SetDosSetting(_rateLimiterPMServerBeforeAuthentication, value);
                        LogToFile($"RateLimiterPMServerBeforeAuthentication set to {_rateLimiterPMServerBeforeAuthentication["value"]}");
                        break;
                    case "ratelimiterpmserverafterauthentication":
                        SetDosSetting(_rateLimiterPMServerAfterAuthentication, value);
                        LogToFile($"RateLimiterPMServerAfterAuthentication set to {_rateLimiterPMServerAfterAuthentication["value"]}");
                        break;
                    case "conncountcheckerpmserver":
                        SetDosSetting(_connCountCheckerPMServer, value);
                        LogToFile($"ConnCountCheckerPMServer set to {_connCountCheckerPMServer["value"]}");
                        break;
                }
        }

        /// <summary>
        /// Returns the LocalMachine My certificate whose thumbprint matches certHash, ignoring
        /// case. The certificate must carry KeyEncipherment and DigitalSignature usage, the
        /// enhanced usage below, and a private key. Any failure or miss throws ArgumentException,
        /// which ReadSettings and Init pass on.
        /// </summary>
        private static X509Certificate2 TryLoadTlsCertificateByHash(string certHash) {
            try {
                X509Store certificateStore = new X509Store("My", StoreLocation.LocalMachine);
                certificateStore.Open(OpenFlags.ReadOnly);
                // A copy of the collection is searched outside the open store, since closing a
                // store may empty the collection it handed out.
                X509Certificate2Collection allCertificates = new X509Certificate2Collection(certificateStore.Certificates);
                certificateStore.Close();
                certificateStore.Dispose();

                foreach (var certificate in allCertificates) {
                    // The certhash value is compared as written, without the space removal applied
                    // to allowed hashes. A null thumbprint is treated as empty so it cannot match.
                    if (string.Compare((certificate.Thumbprint ?? string.Empty).ToUpper(), certHash.ToUpper(), StringComparison.InvariantCulture) == 0)
                    {
                        bool digitalSignatureUsage = false, tlsExtendedUsage = false;
                        // A matching certificate without a key-usage extension makes indexing
                        // throw, and the catch below reports that as the not-found error with the
                        // exception message.
                        X509KeyUsageExtension keyUsageExtension = certificate.Extensions.OfType<X509KeyUsageExtension>().ToArray()[0];
                        if ((keyUsageExtension.KeyUsages & X509KeyUsageFlags.KeyEncipherment) == X509KeyUsageFlags.KeyEncipherment
                            && (keyUsageExtension.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature)
                        {
                            digitalSignatureUsage = true;
                        }

                        // The same holds for the enhanced key usage extension: without it the
                        // search ends with the catch's exception.
                        X509EnhancedKeyUsageExtension enhancedKeyUsageExtension = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray()[0];
                        foreach (var keyUsage in enhancedKeyUsageExtension.EnhancedKeyUsages)
                        {
                            // This is the only OID that sets tlsExtendedUsage. Other enhanced
                            // usages are skipped.
                            if (keyUsage.Value == "1.3.6.1.5.5.7.3.1")
                            {
                                tlsExtendedUsage = true;
                                break;
                            }
                        }

                        // A thumbprint match that fails these checks does not stop the loop, so a
                        // later certificate with the same thumbprint could still be returned.
                        if (digitalSignatureUsage && tlsExtendedUsage && certificate.HasPrivateKey && certificate.PrivateKey != null)
                        {
                            return certificate;
                        }
                    }
                }
            }
            catch (Exception ex) {
                // The original exception message is kept in the text, but the exception type
                // becomes ArgumentException.
                throw new ArgumentException($"Unable to find supported TLS certificate with hash specified in settings file: {certHash}, error: {ex.Message}");
            }
            throw new ArgumentException($"Unable to find supported TLS certificate with hash specified in settings file: {certHash}.");
        }

        /// <summary>
        /// Returns the first LocalMachine My certificate whose FriendlyName exactly equals the TLS
        /// name and that has a private key, or null. Unlike the hash lookup, it checks no key
        /// usages.
        /// </summary>
        private static X509Certificate2 TryLoadDefaultTlSCertificate() {
            X509Store certificateStore = new X509Store("My", StoreLocation.LocalMachine);
            certificateStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection allCertificates = new X509Certificate2Collection(certificateStore.Certificates);
            certificateStore.Close();
            certificateStore.Dispose();

            foreach (var certificate in allCertificates) {
                // The comparison is case-sensitive, so a certificate named with different
                // capitalisation is not found, and a new one would be generated.
                if (string.Compare(certificate.FriendlyName, tlsCertName, StringComparison.InvariantCulture) == 0 && certificate.HasPrivateKey) {
                    return certificate;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a self-signed root, issues a TLS server certificate from it, and stores the root
        /// without its private key plus the TLS certificate in the machine store. The root's
        /// private key is then cleaned up in finally, so only the TLS certificate keeps a usable
        /// key.
        /// </summary>
        private static void GenerateAndStoreDefaultTlsCertificate() {
            // Fresh settings and database wrappers are passed only to satisfy the operations
            // object's constructor.
            ICertificateOperations co = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
            X509Certificate2 rootCert = null;
            X509Certificate2 tlsCert = null;

            try {
                CertificateOperations.CertificateCreationProperties rootCreationProperties = new CertificateOperations.CertificateCreationProperties {
                    CommonName = rootCertName,
                    OrgName = "EMA",
                    OrgUnitName = string.Empty,
                    CountryCode = "US",
                    SigAlg = CertificateOperations.SignatureAlgorithm.SHA384,
                    KeyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
                    IsCaCert = false,
                    KeySize = 3072,
                    IsThisEmaRootCert = false
                };

                // No issuer is passed, so the root signs itself.
                rootCert = co.CreateSelfSignedCertificate(rootCreationProperties, null);

                // Exporting as Cert keeps only the public part, and this copy is what gets saved.
                // The using block disposes the copy after both saves.
                using (X509Certificate2 rootCertNoPrivKey = new X509Certificate2(rootCert.Export(X509ContentType.Cert))) {
                    tlsCert = co.IssueSignedCertificate(
                        rootCert, tlsCertName, new string[] {}, "EMA", "US", 3072,
                        CertificateOperations.IssueCertType.TlsServer,
                        CertificateOperations.SignatureAlgorithm.SHA384
                    );

                    // Either save failing throws, and finally still runs, so the root key is
                    // cleaned up even on error. The exception reaches ReadSettings and aborts
                    // Init.
                    if (co.SaveCertificateInMachineStore(rootCertNoPrivKey, false, true).code != CertificateOperations.CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError) {
                        throw new ArgumentException("Unable to successfully save TLS certificate.");
                    }

                    if (co.SaveCertificateInMachineStore(tlsCert, false, false).code != CertificateOperations.CertificateInMachineStoreError.EnumCertificateInMachineStoreError.NoError) {
                        throw new ArgumentException("Unable to successfully save TLS certificate.");
                    }
                }
            }
            finally {
                // Runs after success and after failure. The rootCert may still be null if creation
                // itself threw.
                co.CleanUpPrivateKeyAndDisposeCert(rootCert, false);
            }
        }

        /// <summary>
        /// Sends to three sinks in order: network, subscribers, file. Each is wrapped separately,
        /// so a failure in one never blocks the others or reaches the caller. NetworkManager is
        /// null until Start creates it, so early messages go only to subscribers and file.
        /// </summary>
        public void Debug(NetworkManager.EventSeverity type, string msg) {
            if (NetworkManager != null) { try { NetworkManager.SendEvent(type, DateTime.UtcNow, msg); } catch (Exception) { } }
            if (OnDebugMessage != null) { try { OnDebugMessage(this, type, msg); } catch (Exception) { } }
            // The severity name is cut to three letters, so Information becomes "Inf - message".
            try { LogToFile(type.ToString().Substring(0, 3) + " - " + msg); } catch (Exception) { }
        }

        /// <summary>
        /// Sets up directories under the user's application-data folder, then the firewall and
        /// networking when a certificate exists. It then watches settings.txt and arms the update
        /// timer. PackageManager and RuntimeManager must already exist, so Init must have run.
        /// </summary>
        public void Start() {
            Closing = false;

            // Setup the server path for storing packages
            DirectoryInfo UserDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PlatformManager"));
            // This folder is the default root for package storage, runtimes, sites and updates
            // unless settings give explicit paths.
            if (UserDirectory.Exists == false) { UserDirectory.Create(); }

            // Hostname and address lookups are best-effort. A failure leaves the field null and
            // only skips the log line.
            try { LikelyExternalHostname = GetLikelyExternalHostname(); } catch (Exception) { }
            if (LikelyExternalHostname != null) {
                Debug(NetworkManager.EventSeverity.Information, "Hostname: " + LikelyExternalHostname);
            }

            try { LikelyExternalAddress = GetLikelyExternalIP(); } catch (Exception) { }
            if (LikelyExternalAddress != null) {
                Debug(NetworkManager.EventSeverity.Information, "Address: " + LikelyExternalAddress?.ToString());
            }

            // Storage paths are set before the async scans start, so the scans read the configured
            // folders.
            if (PackagePath != null) { PackageManager.StoragePath = PackagePath; }
            else { PackageManager.StoragePath = Path.Combine(UserDirectory.FullName, "Storage"); }
            // The explicit paths from settings are created if missing, the same as the defaults.
            if (Directory.Exists(PackageManager.StoragePath) == false) { Directory.CreateDirectory(PackageManager.StoragePath); }

            if (RuntimePath != null) { RuntimeManager.RuntimePath = RuntimePath; }
            else { RuntimeManager.RuntimePath = Path.Combine(UserDirectory.FullName, "Runtime"); }
            if (Directory.Exists(RuntimeManager.RuntimePath) == false) { Directory.CreateDirectory(RuntimeManager.RuntimePath); }

            // Scan for service packages
            PackageManager.ScanAsync();

            // Scan for cloud packages and sites
            if (SiteManager != null) {
                // Site folders are always under the user folder. No setting overrides them.
                SiteManager.SitePath = Path.Combine(UserDirectory.FullName, "WebSites");
                if (Directory.Exists(SiteManager.SitePath) == false) { Directory.CreateDirectory(SiteManager.SitePath); }
                SiteManager.SitePacks = Path.Combine(UserDirectory.FullName, "SitePackages");
                if (Directory.Exists(SiteManager.SitePacks) == false) { Directory.CreateDirectory(SiteManager.SitePacks); }
                SiteManager.ScanAsync();
            }

            // Clean the update path
            UpdatePath = Path.Combine(UserDirectory.FullName, "Update");
            if (Directory.Exists(UpdatePath) == false) { Directory.CreateDirectory(UpdatePath); }
            // Everything left in the update folder from a previous run is deleted. Files that are
            // locked are skipped silently.
            DirectoryInfo updateDir = new DirectoryInfo(UpdatePath);
            // Only top-level files are removed here. Subdirectories are deleted recursively by the
            // next loop.
            foreach (FileInfo info in updateDir.GetFiles("*.*")) { try { File.Delete(info.FullName); } catch (Exception) { } }
            foreach (DirectoryInfo info in updateDir.GetDirectories()) { try { info.Delete(true); } catch (Exception) { } }

            // Setup the firewall
            if (Certificate != null) {
                // Port 0 or local-only mode means no inbound rule is wanted, so any existing rule
                // is removed. A nonzero result from either call is reported as a failure.
                if (Port == 0 || LocalOnly) {
                    if (FirewallSetup.ClearFirewall() == 0) { Debug(NetworkManager.EventSeverity.Information, "Cleared Platform Manager firewall rule."); } else { Debug(NetworkManager.EventSeverity.Error, "Failed to clear Platform Manager firewall rule."); }
                }
                else {
                    if (FirewallSetup.SetupFirewall(Port) == 0) { Debug(NetworkManager.EventSeverity.Information, "Setup Platform Manager firewall rule."); } else { Debug(NetworkManager.EventSeverity.Error, "Failed to setup Platform Manager firewall rule."); }
                }
            }

            // Start the server networking
            if (Certificate != null) {
                // The manager is published to MasterLog so shared logging can send events over the
                // network as well.
                NetworkManager = new NetworkManager(this, Port, LocalOnly, Certificate);
                MasterLog.NetworkManager = NetworkManager;
                if (NetworkManager.Start() != 0) { Debug(NetworkManager.EventSeverity.Error, "Unable to start networking, ports may already be in use."); }
                // Port is read back after Start, so the value the manager actually ended up with
                // replaces the configured one.
                Port = NetworkManager.Port;
            }

            // Start the filesystem watcher. Only writes count: ReadSettings reads the file on every
            // reset, and a read must not look like a change.
            FileSystemWatcher watcher = new FileSystemWatcher(new FileInfo(Application.ExecutablePath).Directory.FullName, "settings.txt") {
                NotifyFilter = NotifyFilters.LastWrite
            };
            // Change events run on a thread-pool thread. They only schedule a reset and do no
            // settings work directly.
            watcher.Changed += new FileSystemEventHandler(settingswatcher_Changed);
            // The watcher is held only by this local variable.
            watcher.EnableRaisingEvents = true;
            Debug(NetworkManager.EventSeverity.Information, "Monitoring file: " + Path.Combine(new FileInfo(Application.ExecutablePath).Directory.FullName, "settings.txt"));

            // Setup the timer
            PackageManager.LastChange = DateTime.Now;
            // Fires first after 2 minutes and then every 2 minutes. Because LastChange was just
            // set to now and updates need 3 quiet minutes, the first tick does nothing and the
            // 4-minute tick is the earliest that can deploy.
            UpdateTimer = new System.Threading.Timer(this.PerformPackageUpdates, null, 120000, 120000);

            // Scan for runtime packages
            RuntimeManager.ScanAsync();
        }

        /// <summary>
        /// Ignores events for other files. The path check is case-insensitive because Windows paths
        /// are.
        /// </summary>
        private void settingswatcher_Changed(object sender, FileSystemEventArgs e) {
            FileInfo f = new FileInfo(Path.Combine(new FileInfo(Application.ExecutablePath).Directory.FullName, "settings.txt"));
            // A case-insensitive compare of full paths guards against events whose reported name
            // differs only in case.
            if (string.Compare(e.FullPath, f.FullName, true) == 0) {
                // Every change pushes the deadline to 10 seconds from now. For writes at 0 s and 4
                // s, the reset fires about 14 s after the first write, within the one-second
                // polling step.
                SettingsUpdateTime = DateTime.Now.AddSeconds(10);
                // Change events can come at once: only the one that sets the thread starts it.
                if (Interlocked.CompareExchange(ref SettingsUpdateThread, new Thread(SettingsUpdate), null) == null) {
                    SettingsUpdateThread.Start();
                    Debug(NetworkManager.EventSeverity.Warning, "Settings file change detected, holding 10 seconds before reset.");
                }
            }
        }


        /// <summary>
        /// MinValue acts as the cancel marker that SettingsUpdate checks before and after waiting.
        /// </summary>
        private DateTime SettingsUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Set through Interlocked so only one waiting thread exists at a time. It is cleared only
        /// on the cancel paths, not after a reset is raised.
        /// </summary>
        private Thread SettingsUpdateThread = null;

        /// <summary>
        /// Waits until the deadline passes, polling once per second so that pushed-back deadlines
        /// are honoured. It then raises OnResetMessage for the host to rebuild the server.
        /// </summary>
        private void SettingsUpdate() {
            if (SettingsUpdateTime == DateTime.MinValue) {
                SettingsUpdateThread = null;
                return;
            }
            // A deadline moved into the future by a later change keeps the loop sleeping, which
            // gives the debounce.
            while (SettingsUpdateTime.CompareTo(DateTime.Now) > 0) {
                Thread.Sleep(1000);
            }
            if (SettingsUpdateTime == DateTime.MinValue) {
                SettingsUpdateThread = null;
                return;
            }

            // Subscribers run on this background thread and must marshal to a UI thread if they
            // need one.
            OnResetMessage?.Invoke(this);
        }

        /// <summary>
        /// Closing is set first so other code can see shutdown in progress. Managers are disposed
        /// and nulled so a repeated Stop does nothing. PackageManager, SiteManager and Automator
        /// are left as they are.
        /// </summary>
        public void Stop() {
            Closing = true;
            if (RuntimeManager != null) { RuntimeManager.Dispose(); RuntimeManager = null; }
            if (NetworkManager != null) { NetworkManager.Dispose(); NetworkManager = null; }
            // Disposing the timer stops future ticks, though a tick already running may still
            // finish.
            if (UpdateTimer != null) { UpdateTimer.Dispose(); UpdateTimer = null; }
        }
        /// <summary>
        /// Re-entrancy flag for the timer callback. A tick that arrives while a previous one is
        /// still running returns at once.
        /// </summary>
        private bool PerformPackageUpdatesRunning = false;

        /// <summary>
        /// Installs a self-update package. The package must pass Packager's signature check and
        /// certificate trust check, or the file is deleted and nothing else happens. On success it
        /// is unpacked into UpdatePath, and the new executable is started with the current install
        /// folder as argument.
        /// </summary>
        public void PerformUpdate(FileInfo update) {
            // NoUpdate is never set by ReadSettings, so only code with access to the instance can
            // block updates.
            if (NoUpdate == true) { return; }

            // Check to see if the EXE signature is OK
            Debug(NetworkManager.EventSeverity.Information, "Self-update - Checking package signature...");
            // Validate returns the signer certificate, or null when the signature is missing or
            // bad.
            X509Certificate2 certSelfDescribing = Packager.Validate(update.FullName);
            if (certSelfDescribing == null) {
                Debug(NetworkManager.EventSeverity.Warning, "Self-update - Failed signature check.");
                File.Delete(update.FullName);
                return;
            }

            // A valid signature is not enough. The signer must also pass the certificate trust
            // check.
            if (!Packager.IsValidCert(certSelfDescribing)) {
                Debug(NetworkManager.EventSeverity.Warning, "Self-update - Update package not signed by trusted certificate.");
                File.Delete(update.FullName);
                return;
            }

            Debug(NetworkManager.EventSeverity.Information, "Self-update - Delete all files in update directory...");

            // Clean the update directory
            DirectoryInfo updateDir = new DirectoryInfo(UpdatePath);
            // UpdatePath comes from Start, so this method assumes Start has run. Here only files
            // are cleared and existing subdirectories stay.
            if (updateDir.Exists == false) { updateDir.Create(); }
            // Deletion errors are ignored, and the matching archive entry overwrites the file
            // through FileMode.Create.
            foreach (FileInfo info in updateDir.GetFiles("*.*")) { try { File.Delete(info.FullName); } catch (Exception) { } }

            Debug(NetworkManager.EventSeverity.Information, "Self-update - Extract all files in update directory...");

            // Excract the zip
            using (ZipArchive archive = ZipFile.OpenRead(update.FullName)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Entry paths are combined with UpdatePath, so nested entries recreate their
                    // folders below it.
                    FileInfo outFile = new FileInfo(Path.Combine(UpdatePath, entry.FullName));
                    // Parent folders are created on demand for each entry.
                    if (outFile.Directory.Exists == false) { outFile.Directory.Create(); }
                    byte[] buffer = new byte[4096];
                    Stream instream = entry.Open();
                    Stream outstream = new FileStream(outFile.FullName, FileMode.Create, FileAccess.Write);
                    int read;
                    while ((read = instream.Read(buffer, 0, buffer.Length)) > 0) outstream.Write(buffer, 0, read);
                    outstream.Close();
                    instream.Close();
                }
            }

            Debug(NetworkManager.EventSeverity.Information, "Self-update - Running the server update process...");

            // Run the update process
            DirectoryInfo ExeDirectory = new FileInfo(Application.ExecutablePath).Directory;
            ProcessStartInfo run = new ProcessStartInfo();
            // The launched program is the updated executable from the package, not the running
            // one.
            run.FileName = Path.Combine(UpdatePath, "PlatformManagerServer.exe");
            run.WorkingDirectory = UpdatePath;
            // The argument tells the new process where the current install lives. Service and
            // desktop runs use different switches.
            if (RunningAsService == true) { run.Arguments = "-srvupdate:\"" + ExeDirectory.FullName + "\""; } else { run.Arguments = "-update:\"" + ExeDirectory.FullName + "\""; }
            // Start returns the process whose id is logged.
            Process proc = Process.Start(run);
            Debug(NetworkManager.EventSeverity.Information, "Self-update - Launched with process id = " + proc.Id);

            // Close down this process
            if (RunningAsService == false) { Application.Exit(); }
        }

        /// <summary>
        /// Timer callback, so it runs on a thread-pool thread. It needs AutoUpdate and 3 minutes
        /// without package changes. It then deploys every package that is newer than an installed
        /// runtime or site package with the same name and the same signer thumbprint. Errors are
        /// logged and do not stop the automator step.
        /// </summary>
        private void PerformPackageUpdates(object arg) {
            // When AutoUpdate is off, this returns before the automator runs, so timer automator
            // actions also depend on AutoUpdate.
            if ((PerformPackageUpdatesRunning == true) || (AutoUpdate == false)) return;
            PerformPackageUpdatesRunning = true;
            try {
                // For example, if LastChange was 2.5 minutes ago the tick returns. At 3.1 minutes
                // it continues.
                TimeSpan timesincelast = DateTime.Now.Subtract(PackageManager.LastChange);
                // The flag is reset here because this early return skips the reset at the end.
                if (timesincelast.TotalMinutes < 3.0) { PerformPackageUpdatesRunning = false; return; }

                // Get the service packages and runtime packages
                Hashtable ht = PackageManager.ServicePackages;
                ArrayList packages;
                // Values are copied while the table is locked, so deployment and iteration do not
                // hold the lock.
                lock (ht) { packages = new ArrayList(PackageManager.ServicePackages.Values); }
                ht = RuntimeManager.RuntimePackages;
                ArrayList runtimes;
                // Runtime packages are copied under their own table's lock in the same way.
                lock (ht) { runtimes = new ArrayList(RuntimeManager.RuntimePackages.Values); }

                // Check all runtime upgrades
                ArrayList updatePackages = new ArrayList();
                // Every service package is compared with every runtime.
                foreach (ServicePackage package in packages) {
                    foreach (ServiceRuntime server in runtimes) {
                        // Names and thumbprints compare case-insensitively. Both signers must be
                        // present, so unsigned packages are never auto-deployed. Only a strictly
                        // higher version counts: 2 over 1 deploys, and 2 over 2 does not.
                        if ((server.signCert != null) && (package.signCert != null) && (string.Compare(server.signCert.Thumbprint, package.signCert.Thumbprint, true) == 0) && (string.Compare(package.name, server.name, true) == 0) && (package.version > server.version)) { updatePackages.Add(package); }
                    }
                }

                // Do server software updates
                if (updatePackages.Count > 0) {
                    Debug(NetworkManager.EventSeverity.Information, "Auto-deploying " + updatePackages.Count + " runtime package(s).");
                    // All matching packages go to one Deploy call.
                    RuntimeManager.Deploy((ServicePackage[])updatePackages.ToArray(typeof(ServicePackage)));
                }

                // Check all sites
                if (SiteManager != null) {
                    // Sites are checked only when site management is active.
                    ht = SiteManager.Sites;
                    ArrayList sites;
                    // The list of sites is copied under the site table's lock before iterating.
                    lock (ht) { sites = new ArrayList(SiteManager.Sites.Values); }
                    foreach (WebSite site in sites) {
                        // Check upgrade on each site
                        updatePackages.Clear();
                        // The list is reused for each site, so every site starts empty and deploys
                        // only its own matches.
                        ht = site.packages;
                        ArrayList webPackages;
                        lock (ht) { webPackages = new ArrayList(site.packages.Values); }
                        // Site packages use the same match rule as runtimes, comparing service
                        // packages with the packages installed on this site.
                        foreach (ServicePackage package in packages) {
                            foreach (ServicePackage server in webPackages) {
                                if ((server.signCert != null) && (package.signCert != null) && (string.Compare(server.signCert.Thumbprint, package.signCert.Thumbprint, true) == 0) && (string.Compare(package.name, server.name, true) == 0) && (package.version > server.version)) { updatePackages.Add(package); }
                            }
                        }
                        // Deploy is called once per site that has matches, with that site's name.
                        if (updatePackages.Count > 0) {
                            Debug(NetworkManager.EventSeverity.Information, "Auto-deploying " + updatePackages.Count + " runtime package(s) on site " + site.name + ".");
                            SiteManager.Deploy(site.name, (ServicePackage[])updatePackages.ToArray(typeof(ServicePackage)), true);
                        }
                    }
                }
            }
            catch (Exception ex) {
                // The full exception text goes through Debug to all sinks.
                Debug(NetworkManager.EventSeverity.Error, ex.ToString());
            }

            // Perform automator actions
            Automator?.PerformTimerActions();

            // The flag is not in a finally block, so an exception from the automator step would
            // leave it set.
            PerformPackageUpdatesRunning = false;
        }

        /// <summary>
        /// Uses the instance metadata service's public IPv4 when a network adapter's DNS suffix
        /// ends in ".compute.internal". Otherwise, or when that request fails or returns text that
        /// is not an address, it uses the first IPv4 address of this host, then falls back to
        /// loopback.
        /// </summary>
        private IPAddress GetLikelyExternalIP() {
            NetworkInterface[] AllNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            bool onAmazon = false;
            foreach (NetworkInterface NetworkInterface in AllNetworkInterfaces) {
                // One matching adapter is enough to set onAmazon.
                if (NetworkInterface.GetIPProperties().DnsSuffix.EndsWith(".compute.internal")) { onAmazon = true; }
            }
            // The metadata request is plain HTTP, made synchronously with .Result. Any failure is
            // logged and falls through to the local lookup.
            if (onAmazon == true) {
                try {
                    System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
                    // The body is parsed as an address. Any text that does not parse leads to the
                    // local fallback.
                    System.Net.Http.HttpResponseMessage response = client.GetAsync("http://169.254.169.254/latest/meta-data/public-ipv4").Result;
                    if (response.IsSuccessStatusCode && IPAddress.TryParse(response.Content.ReadAsStringAsync().Result, out IPAddress ipAddress)) return ipAddress;
                }
                catch (Exception ex) { Debug(NetworkManager.EventSeverity.Error, ex.ToString()); }
            }

            // If none found, get the first ipv4 address
            IPAddress iPAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            // The host has no IPv4 address, so loopback is returned instead of null.
            if (iPAddress == null) return IPAddress.Loopback;
            return iPAddress;
        }

        /// <summary>
        /// Same detection as the address lookup, but asks for the public hostname. An answer of 2
        /// to 199 characters is used as is. Anything else, or any failure, falls back to the
        /// machine name.
        /// </summary>
        private string GetLikelyExternalHostname() {
            NetworkInterface[] AllNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            bool onAmazon = false;
            foreach (NetworkInterface NetworkInterface in AllNetworkInterfaces) {
                if (NetworkInterface.GetIPProperties().DnsSuffix.EndsWith(".compute.internal")) { onAmazon = true; }
            }
            if (onAmazon == true) {
                try {
                    System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
                    System.Net.Http.HttpResponseMessage response = client.GetAsync("http://169.254.169.254/latest/meta-data/public-hostname").Result;
                    if (response.IsSuccessStatusCode) {
                        string hostName = response.Content.ReadAsStringAsync().Result;
                        // The length bounds reject an empty or one-character answer and reject
                        // bodies too long to be a hostname.
                        if ((hostName != null) && (hostName.Length > 1) && (hostName.Length < 200)) return hostName;
                    }
                }
                catch (Exception ex) {
                    Debug(NetworkManager.EventSeverity.Error, ex.ToString());
                }
            }
            // Machine name is the fallback and is never null, so Start always logs a hostname
            // unless this call throws.
            return Environment.MachineName;
        }

        /// <summary>
        /// Suspend stops the listener and drops every connection. Any resume status restarts the
        /// listener. Other statuses are only logged. The method always returns false.
        /// </summary>
        public bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            Debug(NetworkManager.EventSeverity.Information, "PowerEvent: " + powerStatus.ToString() + ".");
            switch (powerStatus) {
                case PowerBroadcastStatus.Suspend: {
                        // Computer is going to sleep, drop any connections and stop any communication.
                        NetworkManager.Stop();
                        // Stop runs before DisconnectAll, so no new connection arrives while
                        // existing ones are dropped.
                        NetworkManager.DisconnectAll();
                        break;
                    }
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend: {
                        // The computer is resuming from sleep, restart communication
                        NetworkManager.Start();
                        break;
                    }
            }
            // The same value is returned for every power status.
            return false;
        }

        /// <summary>
        /// Global HTTPS callback. It accepts when the chain passes ChainTrust and the subject
        /// string equals the request host. Otherwise it accepts only when the server certificate's
        /// thumbprint is present in the current user's or the local machine's personal store. The
        /// sslPolicyErrors argument is not consulted.
        /// </summary>
        public bool RemoteCertificateValidationCallbackSink(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            string hostName = string.Empty;
            X509Certificate2 cert2 = new X509Certificate2(certificate);
            // The host is known only for HttpWebRequest senders. For other senders it stays empty,
            // which then has to equal the certificate's subject string.
            if (sender.GetType() == typeof(HttpWebRequest)) hostName = ((HttpWebRequest)sender).Host.ToLower();

            try
            {
                // A chain failure throws, and the catch moves on to the store lookup instead of
                // rejecting.
                X509CertificateValidator.ChainTrust.Validate(cert2);
                string certHostName = CertificateOperations.GetCertificateString(cert2.Subject).ToLower();

                // Both sides are lower-cased, so "Ema.Example" matches a subject of "ema.example".
                if (hostName == certHostName)
                {
                    cert2.Dispose();
                    return true;
                }
            }
            catch (Exception) { }

            // The thumbprint is taken before the copy is disposed, since disposing frees the
            // certificate handle.
            string thumbprint = cert2.GetCertHashString();
            cert2.Dispose();
            // The current user's store is searched before the machine store. A hit in either
            // accepts.
            if (CheckCertStore(StoreName.My, StoreLocation.CurrentUser, thumbprint)) { return true; }
            if (CheckCertStore(StoreName.My, StoreLocation.LocalMachine, thumbprint)) { return true; }

            Debug(NetworkManager.EventSeverity.Error, "TLS certificate is not trusted, Hostname:" + hostName + ", Thumbprint:" + thumbprint);
            return false;
        }

        /// <summary>
        /// Linear search of one store by thumbprint. Both sides come from GetCertHashString, which
        /// gives upper-case hex, so an exact compare is enough. The store is closed on both return
        /// paths.
        /// </summary>
        private static bool CheckCertStore(StoreName name, StoreLocation location, string hash) {
            X509Store certificateStore = new X509Store(name, location);
            certificateStore.Open(OpenFlags.ReadOnly);
            // Stops at the first match. With duplicates, finding one is enough.
            foreach (var certificate in certificateStore.Certificates) {
                string thumbprint = certificate.GetCertHashString();
                if (string.Compare(hash, thumbprint, StringComparison.InvariantCulture) == 0)
                {
                    certificateStore.Close();
                    certificateStore.Dispose();
                    return true;
                }
            }
            certificateStore.Close();
            certificateStore.Dispose();

            return false;
        }
    }
}
