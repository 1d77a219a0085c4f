using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Backend.Tests.Database;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshManageabilityServer;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories;
using Xunit;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace Backend.Tests.MeshManageabilityServer
{
    /// <summary>
    /// The manageability server as its main window starts it, on the stand-in database with the
    /// settings step's settings (the database tests' SettingsStep), and an Intel AMT device stand-in (stubs/AmtDevice) on a random
    /// loopback address with its admin account.
    /// </summary>
    public class ManageabilityServerHost : IDisposable
    {
        public const string User = "admin", Password = "P@ssw0rd-Amt1";
        private readonly string _root;
        private readonly Process _device;
        private readonly SettingsStep _settings;

        public CentralManageabilityServer Server { get; }
        public ConcurrentQueue<string> Events { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> DeviceOutput { get; } = new ConcurrentQueue<string>();
        public string Address { get; }

        public ManageabilityServerHost()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh"))) dir = dir.Parent;
            _root = dir.FullName;
            _settings = new SettingsStep();
            // The server's settings, as MeshSettings.Setup reads them after the connection string.
            MeshSettings.GetSecureSetting("ManageabilityServer", 1, out string text, out _);
            MeshSettings.Settings = text.Replace("\r\n", "\r").Split('\r');
            Server = new CentralManageabilityServer((sender, slot, type, message) => { if (message != null) Events.Enqueue(slot + ":" + message); }, null) { AutomaticActions = false };
            Server.Start();
            var random = new Random();
            Address = "127." + random.Next(1, 255) + "." + random.Next(1, 255) + "." + random.Next(2, 255);
            _device = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(_root, "stubs", "AmtDevice", "bin", "Debug", "net48", "AmtDevice.exe")}\" -address:{Address} -user:{User} -password:{Password}") { UseShellExecute = false, RedirectStandardOutput = true });
            _device.OutputDataReceived += (sender, e) => { if (e.Data != null) DeviceOutput.Enqueue(e.Data); };
            _device.BeginOutputReadLine();
        }

        public void Dispose()
        {
            Server.Stop(false);
            Server.Dispose();
            if (!_device.HasExited) _device.Kill();
            _settings.Dispose();
        }
    }

    [Collection(StandInDatabaseCollection.Name)]
    public class ManageabilitySetupTests : IClassFixture<ManageabilityServerHost>
    {
        private readonly ManageabilityServerHost _host;
        private readonly EndpointAmtSetupRepository _setups = new EndpointAmtSetupRepository();

        public ManageabilitySetupTests(ManageabilityServerHost host)
        {
            _host = host;
        }

        // A setup record for phase 2 as the swarm server writes it on an agent's hello, with the
        // device's admin account, the tenant's AMT profile and the MEBx password state the API set.
        private byte[] AddSetup(string address, int? profileId, Guid userId, AmtProvisioningKeyState state = AmtProvisioningKeyState.PendingPhase2, short? mebxPasswordState = null)
        {
            var nodeId = MeshUtils.GetRandomBytes(32);
            var encrypted = new AesGcmEncryption().Encrypt(ManageabilityServerHost.Password, AesGcmKey.Key.gcmkey);
            _setups.InsertAmtSetupRecord(nodeId, new AmtProvisioningRecord { Pid = "ABCD-1234", State = state, Profile = "AU=" + ManageabilityServerHost.User + "\rAP=" + encrypted, UserId = userId, HelloAddress = address + ":16993", ProfileId = profileId, MebxPasswordState = mebxPasswordState });
            return nodeId;
        }

        private AmtSetupRecord WaitForSetup(byte[] nodeId)
        {
            _host.Server.SkipNextActionHoldTime = true;
            _host.Server.AttemptSetup();
            for (int i = 0; i < 240 && _host.Events.All(e => !Regex.IsMatch(e, "^\\d+:Setup (completed|stopped).* : " + MeshUtils.BytesToHex(nodeId).Substring(0, 8))); i++) Thread.Sleep(500);
            return _setups.GetAmtSetupRecord(nodeId, null);
        }

        // A tenant's AMT profile asking TLS, CIRA, power, a Wi-Fi setup and wired 802.1X (EAP-TLS
        // with a root and a client certificate of the tenant).
        private static int AddProfile(out Guid userId)
        {
            var tenant = SecurityTests.AddTenant("Tenant " + Guid.NewGuid());
            userId = SecurityTests.AddUser(Guid.NewGuid() + "@example.com", tenant.TenantId).UserId;
            var root = CertificateOperations.CreateSelfSignedCert("Lab Root", "Lab", "IT", "US", CertificateOperations.SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, true, 2048);
            var client = CertificateOperations.CreateSelfSignedCert("PC-1", "Lab", "IT", "US", CertificateOperations.SignatureAlgorithm.SHA384, X509KeyStorageFlags.Exportable, false, 2048);
            var settingsCertificate = new MeshSettings().GetSettingsCertificate();
            new CertificateManager().AddCertificate("Lab Root", root, settingsCertificate, tenant.TenantId, userId);
            new CertificateManager().AddCertificate("PC-1", client, settingsCertificate, tenant.TenantId, userId);
            var wired = new _802_1Setup { TenantId = tenant.TenantId, SetupName = "Wired", Data = new IEEE8021xSettings
            {
                AuthenticationProtocol = _8021_Protocol.EAP_TLS,
                ADIntegrationSettings = new IEEE8021xSettings.ADIntegrationOptions { OrganizationUnit = string.Empty },
                RootCertificateSettings = new IEEE8021xSettings.RootCertificateOptions { Source = CertificateSource.PickFromDatabase, Thumbprint = root.Thumbprint },
                ClientAuthenticationSettings = new IEEE8021xSettings.ClientAuthenticationOptions
                {
                    CommonNames = new HashSet<CommonNameTypes> { CommonNameTypes.Hostname },
                    DesignatedSubjectCN = CommonNameTypes.Hostname,
                    ClientCertificateSettings = new IEEE8021xSettings.ClientCertificateOptions { Source = CertificateSource.PickFromDatabase, Thumbprint = client.Thumbprint }
                }
            } };
            var wiredId = new _802_1SetupRepository().AddOrUpdate(wired, userId);
            Assert.True(wiredId.Success, wiredId.Message);
            var profile = new AMTProfile
            {
                TenantId = tenant.TenantId,
                Name = "Lab",
                TlsAuthType = Globals.AmtTlsSetup.TlsNoAuth,
                FqdnSettings = new FQDNSettings(),
                IpSettings = new IPSettings(),
                ManagementInterfacesSettings = new ManagementInterfaces(),
                CIRASettings = new CIRASettings { CIRATunnel = true, AlwaysUseCira = true },
                PowerPackageSettings = new Power { PowerActiveOn = PowerPackageActiveState.AlwaysOnInAc, PowerStateIdleTimeoutInMinutes = 30 },
                // As the API posts it: a stored Wi-Fi setup, named by its id.
                WiFiConnectionSettings = new WiFiConnection { WiFiConnectionEnabledConfiguration = WiFiConnection.WiFiConnectionConfigurationType.SetupEnabled, WiFiSetupLookupKeys = new List<object> { new WifiSetupRepository().AddUpdateWiFiSetup(new WiFiSetup { SetupName = "Office", SSID = "Office", Priority = 1, KeyManagementProtocol = WiFiSetup.AuthenticationMethod.WPA2PSK, EncryptionAlgorithm = WiFiSetup.EncryptionMethod.CCMP, Passphrase = "correct-horse-battery" }, tenant.TenantId, null, userId).Result } },
                Wired802_1XSettings = new Wired802_1X { _802_1Setup_DBLookupKey = Convert.ToInt32(wiredId.Result) }
            };
            var profileId = new AMTProfileRepository().AddUpdateAMTProfile(profile, userId);
            Assert.True(profileId.Success, profileId.Message);
            return (int)profileId.Result;
        }

        private DotNetWSManClient Device(bool tls) => new DotNetWSManClient(_host.Address, tls ? 16993 : 16992, tls ? 16993 : 16992, ManageabilityServerHost.User, ManageabilityServerHost.Password, tls, false, null, CentralManageabilityServer.mtlsCertificate, null);

        [Fact]
        public void SetupRecordIsTakenByOneSlotAndEndsCompletedWithTheProfileOnTheDeviceAndAWrongAddressCannotConnect()
        {
            var nodeId = AddSetup(_host.Address, AddProfile(out Guid userId), userId);
            Assert.Equal(AmtProvisioningKeyState.Completed, WaitForSetup(nodeId).State);
            var endpoint = MeshUtils.BytesToHex(nodeId).Substring(0, 8);
            Assert.Single(_host.Events.Where(e => e.EndsWith("Setting up Intel AMT : " + endpoint + ".")));

            // TLS now answers, and the device holds the profile's 802.1X and Wi-Fi settings.
            var client = Device(true);
            var wired = new IPS_IEEE8021xSettings(client) { InstanceID = "Intel(r) AMT: 8021X Settings" };
            wired.Get();
            Assert.Equal(2u, wired.Enabled);
            Assert.Equal((ushort)_8021_Protocol.EAP_TLS, wired.AuthenticationProtocol);
            Assert.Contains(CIM_WiFiEndpointSettings.Enumerate(client), w => w.SSID == "Office");

            // CIRA: the leaf that the swarm server's MPS takes, with its key, and its key hash mapped to the endpoint.
            var leaf = AMT_PublicKeyCertificate.Enumerate(client).Select(c => new X509Certificate2(c.X509Certificate)).Single(c => c.Subject.Contains(", O=Intel(R) Client Setup Certificate, "));
            Assert.Contains(AMT_PublicPrivateKeyPair.Enumerate(client), k => k.DERKey.SequenceEqual(leaf.GetPublicKey()));
            Assert.Equal(nodeId, new global::MeshServer.MeshDatabase().GetAmtCertMap(MeshUtils.GetKeyHash(leaf)));

            var unreachable = AddSetup("127.0.0.1", null, userId);
            var record = WaitForSetup(unreachable);
            Assert.Equal(AmtProvisioningKeyState.PendingPhase2, record.State);
            Assert.Contains(_host.Events, e => e.Contains("CannotConnectToAmt : " + MeshUtils.BytesToHex(unreachable).Substring(0, 8)));
            _setups.DeleteAmtSetupRecord(unreachable);
        }

        [Fact]
        public void RandomMebxPasswordThatTheDeviceTookIsTheOneTheApiReads()
        {
            var nodeId = AddSetup(_host.Address, null, Guid.Empty, mebxPasswordState: (short)EmaUtils.MebxPasswordState.setRandomMebxPasswordPending);
            Assert.Equal(AmtProvisioningKeyState.Completed, WaitForSetup(nodeId).State);
            var held = _host.DeviceOutput.Select(l => Regex.Match(l, "MEBX PASSWORD (.+)$")).Last(m => m.Success).Groups[1].Value;
            Assert.Equal((short)EmaUtils.MebxPasswordState.setRandomMebxPasswordSucceeded, _setups.GetMebxPasswordStateByEpId(nodeId));
            Assert.Equal(held, new AmtCredentialsRepository().GetMebxPassword(nodeId).Password);
            Assert.Equal(held, new global::MeshWebCore.WebApi.V13.Models.Repositories.AmtCredentialsRepository().GetMebxPassword(nodeId).Password);
            Assert.Equal(held, new global::MeshWebCore.WebApi.V12.Models.Repositories.AmtCredentialsRepository().GetMebxPassword(nodeId).Password);
            _setups.DeleteAmtSetupRecord(nodeId);
        }

        [Fact]
        public void PowerBlastAsTheApiSendsItChangesTheDevicePowerState()
        {
            var nodeId = AddSetup(_host.Address, null, Guid.Empty, AmtProvisioningKeyState.Completed);
            var earlier = WebApiGlobalConfiguration.Singleton.MessageManager;
            typeof(WebApiConfig).GetMethod("InitializeMessageManager", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The API sets its message manager once its settings have loaded, after the call returns.
            for (int i = 0; i < 100 && (WebApiGlobalConfiguration.Singleton.MessageManager == null || WebApiGlobalConfiguration.Singleton.MessageManager == earlier); i++) Thread.Sleep(100);
            var send = typeof(EndpointOOBOperationsRepository).GetMethod("SendPowerCommandOutOfBandOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            var repository = new EndpointOOBOperationsRepository(new EmaUtils(), null, null, null);
            var service = new CIM_AssociatedPowerManagementService(Device(false));
            for (int i = 0; i < 60; i++)
            {
                send.Invoke(repository, new object[] { new CallerUserInfo { userId = Guid.NewGuid() }, MeshUtils.BytesToHex(nodeId), nodeId, MeshPowerCommands.SleepDeep, false });
                Thread.Sleep(1000);
                service.Get();
                if (service.PowerState == (ushort)AmtPowerStates.SleepDeep) break;
            }
            WebApiGlobalConfiguration.Singleton.MessageManager?.Stop();
            Assert.Equal((ushort)AmtPowerStates.SleepDeep, service.PowerState);
        }

        [Fact]
        public void AHandlerThatClosesTheTunnelWhenToldOfItsCloseIsToldOnce()
        {
            var relay = new LocalSwarmServer(null, "user", 1);
            var tunnel = new SerialTunnel(relay, new byte[32], false, false, 80, null);
            int told = 0;
            tunnel.onConnectionStateChanged += (sender, errorCode) => { if (++told < 3) sender.Close(); };

            tunnel.Close();
            Assert.Equal(1, told);
            Assert.Empty(relay.TcpTunnels);
        }

        [Fact]
        public void ABufferLongerThanAFrameGoesOutInFramesThatEachGiveTheirLength()
        {
            // While a write is in flight, the relay link queues what is written in PendingStream.
            var relay = new LocalSwarmServer(null, "user", 1) { PendingWrite = true };
            typeof(LocalSwarmServer).GetField("stream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(relay, new System.Net.Security.SslStream(new MemoryStream()));
            var tunnel = new SerialTunnel(relay, new byte[32], false, false, 80, null) { connected = true };
            byte[] data = Enumerable.Repeat((byte)'a', 70000).ToArray();
            tunnel.Send(data, 0, data.Length);

            // Each frame: type, length, relay id, DATA, then its part of the buffer.
            byte[] frames = relay.PendingStream.ToArray();
            var got = new MemoryStream();
            for (int p = 0, n; p < frames.Length; p += n) { n = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(frames, p + 2)); got.Write(frames, p + 8, n - 8); }
            Assert.Equal(data, got.ToArray());
        }
    }
}
