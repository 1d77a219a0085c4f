using System;
using System.Net;
using System.Threading;
using ManageabilityStack;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CertificateManagement;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Provision;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshManageabilityServer.code.IEEE802_1X;
using MeshManageabilityServer.code.WsMan;
using static MeshServersCommon.SoftwareManager;

namespace MeshManageabilityServer.code.AmtSetup
{
    /// <summary>
    /// The second setup phase of one endpoint in one slot: connect to its Intel AMT, check the
    /// admin account, clear what an earlier owner of an adopted device set, bring TLS to the
    /// profile's mode (reconnecting over TLS when asked), set the MEBx and admin passwords as the
    /// API asked, set up CIRA, proxies, power, 802.1X and Wi-Fi, then record the outcome. A failed run only counts an attempt, so
    /// the endpoint is picked again after the hold time.
    /// </summary>
    public class AmtSetupJob
    {
        private const int AmtHttpPort = Globals.ManageabilityPorts.AMT_HTTP;
        private const int AmtHttpsPort = Globals.ManageabilityPorts.AMT_HTTPS;
        private const int RetrySleepTimeInMilliseconds = 2000;
        private const int ConnectPollInMilliseconds = 500;
        private const int ConnectTimeoutInMilliseconds = 60000;
        // The common name CiraManager gives the CIRA root certificate it creates.
        private const string CiraRootCertCommonName = "CIRA Root Certificate";
        // No setting names a directory port: 0 leaves the LDAP path on its default port.
        private const int LdapPort = 0;

        private readonly CentralManageabilityServer _server;
        private readonly int _slot;
        private readonly AmtSetupRecord _record;
        private readonly IPEndPoint _helloIp;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        private readonly string _endpointString;

        private MiniMeshRouter _router;
        private AmtSystem _system;
        private string _host;
        private int _port;

        public AmtSetupJob(CentralManageabilityServer server, int slot, AmtSetupRecord record, IPEndPoint helloIp, IEndpointAmtSetupRepository endpointAmtSetupRepository)
        {
            _server = server;
            _slot = slot;
            _record = record;
            _helloIp = helloIp;
            _endpointAmtSetupRepository = endpointAmtSetupRepository;
            _endpointString = MeshUtils.BytesToHex(record.NodeId).Substring(0, 8);
        }

        public void Run()
        {
            _server.State(EventSeverity.Information, _slot, "Setting up Intel AMT : " + _endpointString + ".");
            AmtSetupResult result;
            try
            {
                result = Configure();
            }
            catch (Exception ex)
            {
                _server.State(EventSeverity.Error, _slot, "Setup failed : " + _endpointString + ".", ex);
                result = AmtSetupResult.FailAfterMaxRetries;
            }
            finally
            {
                Disconnect();
            }

            if (result == AmtSetupResult.Completed)
            {
                _endpointAmtSetupRepository.UpdateAmtSetupRecordStateAndExtra(_record, AmtProvisioningKeyState.Completed, string.Empty);
                _server.State(EventSeverity.Information, _slot, "Setup completed : " + _endpointString + ".");
            }
            else
            {
                _endpointAmtSetupRepository.UpdateAmtSetupRecordAttempt(_record);
                _server.State(EventSeverity.Warning, _slot, "Setup stopped, " + result + " : " + _endpointString + ".");
            }
        }

        private AmtSetupResult Configure()
        {
            AMTProfile profile = _record.AmtProfile;
            bool isCiraChosen = IsCiraChosen(_record, _server.DisableCiraSetup);
            AmtSetupRecord.AmtTlsSetup? targetTls = GetTargetTlsSetup(profile);
            AmtSetupCommonData commonData = null;
            bool tls = false;
            int amtPort = AmtHttpPort;
            // The TLS certificate is issued to the computer name the agent reported.
            string computerName = _endpointString;
            if (new EndpointRepository().GetEndpointInformation(_record.NodeId, out PolicyInfoBlock policyInfoBlock, out NodeInfoBlock nodeInfoBlock)
                && !string.IsNullOrEmpty(nodeInfoBlock?.ComputerInfo?.Name))
            {
                computerName = nodeInfoBlock.ComputerInfo.Name;
            }

            foreach (ProvisioningRound round in new[] { ProvisioningRound.One, ProvisioningRound.Two })
            {
                amtPort = tls ? AmtHttpsPort : AmtHttpPort;
                if (!Connect(amtPort, tls)) return AmtSetupResult.CannotConnectToAmt;
                commonData = new AmtSetupCommonData
                {
                    CentralManageabilityServer = _server,
                    Slot = _slot,
                    EndpointString = _endpointString,
                    ComputerName = computerName,
                    MyAmtSystem = _system,
                    EndpointId = _record.NodeId,
                    TenantId = (profile != null) ? profile.TenantId : Guid.Empty
                };

                AmtSetupResult result = new AdminAclManager(commonData).CheckAdminAccount();
                if (result != AmtSetupResult.Completed) return result;
                TlsManager tlsManager = new TlsManager(commonData, _server.settings, _server.ServerSettings);
                if (round == ProvisioningRound.One)
                {
                    result = new CleanupManager(commonData, new CleanupCiraTlsAclManager(commonData, tlsManager)).CleanupAmtConfigurations(profile, LdapPort);
                    if (result != AmtSetupResult.Completed) return result;
                }
                if (targetTls == null) break;

                result = tlsManager.SetupTls(targetTls.Value, isCiraChosen, amtPort, RetrySleepTimeInMilliseconds, round);
                if ((result == AmtSetupResult.ReRunInTls) && (round == ProvisioningRound.One))
                {
                    // The new TLS settings apply to the next connection.
                    Disconnect();
                    tls = true;
                    continue;
                }
                if (result != AmtSetupResult.Completed) return result;
                break;
            }

            AmtSetupResult passwordResult = SetPasswords(commonData, tls, amtPort);
            if (passwordResult != AmtSetupResult.Completed) return passwordResult;

            if (isCiraChosen)
            {
                _system.SecurityAdmin.CertStoreGetTrustedCertificates(out AmtStoredCert[] trustedCerts);
                AmtSetupResult result = new CiraManager(commonData).Enable(FindCiraRootCert(trustedCerts), out uint ciraCertHandle);
                if (result != AmtSetupResult.Completed) return result;
            }

            if ((profile != null) && (profile.Proxies != null) && (profile.Proxies.Count > 0))
            {
                new ProxyManager(commonData).SetupProxies(profile.Proxies);
            }

            if ((profile != null) && (profile.PowerPackageSettings != null))
            {
                IPowerManagement powerManagement = new PowerManagement(_system);
                AmtCallStatus status = powerManagement.SetAmtPowerProfile(profile.PowerPackageSettings.PowerActiveOn);
                if (status == AmtCallStatus.SUCCESS)
                {
                    status = powerManagement.SetIdleWakeTimeout(Math.Min((uint)profile.PowerPackageSettings.PowerStateIdleTimeoutInMinutes, powerManagement.MaxIdleWakeTimeout));
                }
                if (status != AmtCallStatus.SUCCESS) _server.State(EventSeverity.Warning, _slot, $"Power settings not applied, {status} : {_endpointString}.");
            }

            return (profile != null) ? ConfigureNetwork(profile, commonData) : AmtSetupResult.Completed;
        }

        /// <summary>
        /// A random MEBx password when the API left it pending, kept in the endpoint's profile once
        /// the device takes it, then the admin password when the API asked for a random one or a
        /// change; the session then logs in with the new one.
        /// </summary>
        private AmtSetupResult SetPasswords(AmtSetupCommonData commonData, bool tls, int amtPort)
        {
            if (_endpointAmtSetupRepository.GetMebxPasswordStateByEpId(_record.NodeId) == (short)EmaUtils.MebxPasswordState.setRandomMebxPasswordPending)
            {
                string mebxPassword = new RandomStringGenerator().GenerateAmtRandomPassword();
                uint status = new WsManWrapperForSetupAndConfig(_system.WsMan.Client).SetMebxPassword(mebxPassword);
                // The endpoint's profile keeps the password the device took under "MEBXPASSWORD",
                // encrypted as the API's MEBx credentials route decrypts it.
                string profile = null;
                if (status == 0)
                {
                    var profileMap = MeshSettings.DecodeProfile(MeshServersCommon.MeshDatabase.GetAmtProvisioningProfileStringByEPId(_record.NodeId), true);
                    profileMap["MEBXPASSWORD"] = new EmaUtils().EncryptPassword(mebxPassword);
                    profile = MeshSettings.EncodeProfile(profileMap);
                }
                MeshServersCommon.MeshDatabase.UpdateAmtProvisioningProfileStringByEPId(_record.NodeId, profile, (short)((status == 0) ? EmaUtils.MebxPasswordState.setRandomMebxPasswordSucceeded : EmaUtils.MebxPasswordState.setRandomMebxPasswordFailed));
                _server.State((status == 0) ? EventSeverity.Information : EventSeverity.Warning, _slot, $"Random MEBx password, status {status} : {_endpointString}.");
            }
            if (!_record.IsAdminPasswordRandom && !_record.IsAdminPasswordChangeNeeded) return AmtSetupResult.Completed;

            try
            {
                _server.State(EventSeverity.Information, _slot, "Setting the admin password : " + _endpointString + ".");
                new AdminAclManager(commonData).SetPasswordToEndpoint(_record, _router, _server.ServerSettings, ref _system, _record.Credentials.UserName, _host, _port, amtPort, _slot, tls);
                commonData.MyAmtSystem = _system;
                return AmtSetupResult.Completed;
            }
            catch (Exception ex)
            {
                _server.State(EventSeverity.Error, _slot, "Admin password not set : " + _endpointString + ".", ex);
                return AmtSetupResult.CannotChangeEndpointPassword;
            }
        }

        /// <summary>
        /// The profile's wired 802.1X and Wi-Fi (with its 802.1X profiles) through one 802.1X
        /// service, which first clears the 802.1X setup tracked from an earlier run and then tracks
        /// the new one for cleanup and certificate renewal.
        /// </summary>
        private AmtSetupResult ConfigureNetwork(AMTProfile profile, AmtSetupCommonData commonData)
        {
            using (IIeee8021XService ieee8021XService = new Ieee8021XService(new Ieee8021XServiceInputs
            {
                ComputerNameAndId = commonData.ComputerName + " (" + _endpointString + ")",
                LdapPort = LdapPort,
                Ieee8021XCertificateRenewalWindowDays = _server.ServerSettings.Ieee8021XCertificateRenewalWindowDays.GetValueOrDefault(),
                Amt8021XManager = new Amt8021XManager(_system),
                ActiveDirectoryService = new ActiveDirectoryService(),
                CachedDbCerts = new CachedDbCerts(),
                EndpointAmtSetupRepository = _endpointAmtSetupRepository,
                TimeProvider = new TimeProvider()
            }))
            {
                try
                {
                    ieee8021XService.CleanUpExistingSetup(_record.NodeId, true);
                    if (profile.Wired802_1XSettings?.Setup?.Data != null)
                    {
                        _server.State(EventSeverity.Information, _slot, "Configuring wired 802.1X : " + _endpointString + ".");
                        ieee8021XService.ConfigureWiredSettings(commonData.ComputerName, new Ieee8021XSettings().MapIeee8021XSettings(profile.Wired802_1XSettings.Setup, commonData.TenantId));
                    }
                }
                catch (Exception ex)
                {
                    _server.State(EventSeverity.Error, _slot, "Wired 802.1X not configured : " + _endpointString + ".", ex);
                    return AmtSetupResult.CannotConfigure8021x;
                }

                try
                {
                    new WirelessManager(commonData, ieee8021XService).ApplyWirelessConfiguration(profile);
                }
                catch (Exception)
                {
                    return AmtSetupResult.CannotApplyWirelessConfiguration;
                }
                ieee8021XService.InsertSetupTrackingData(_record.NodeId);
            }
            return AmtSetupResult.Completed;
        }

        /// <summary>
        /// CIRA is set up when the endpoint's setup asks for it (CR, as a manual setup writes it) or
        /// its AMT profile turns the CIRA tunnel on, unless the main window turned CIRA setup off.
        /// </summary>
        public static bool IsCiraChosen(AmtSetupRecord record, bool disableCiraSetup)
        {
            return (record.SetupCira || ((record.AmtProfile?.CIRASettings != null) && record.AmtProfile.CIRASettings.CIRATunnel)) && !disableCiraSetup;
        }

        /// <summary>
        /// The TLS mode the profile asks for, as TlsManager takes it; null when the profile asks
        /// for no TLS, so TLS is left as it is. Each side that the profile authenticates keeps
        /// mutual TLS: remote only gives TlsRemoteAuth, local only TlsLocalAuth, neither TlsNoAuth.
        /// </summary>
        public static AmtSetupRecord.AmtTlsSetup? GetTargetTlsSetup(AMTProfile profile)
        {
            if (profile == null) return null;
            switch (profile.TlsAuthType)
            {
                case Globals.AmtTlsSetup.TlsAuth: return AmtSetupRecord.AmtTlsSetup.TlsAuth;
                case Globals.AmtTlsSetup.TlsRemoteAuth: return AmtSetupRecord.AmtTlsSetup.TlsRemoteAuth;
                case Globals.AmtTlsSetup.TlsLocalAuth: return AmtSetupRecord.AmtTlsSetup.TlsLocalAuth;
                case Globals.AmtTlsSetup.TlsNoAuth: return AmtSetupRecord.AmtTlsSetup.TlsNoAuth;
                default: return null;
            }
        }

        /// <summary>
        /// The CIRA root that an earlier setup put in the trusted store, found by the common name
        /// CiraManager gives it. Only with this root does CiraManager reuse a CIRA certificate
        /// already on the device; without it a new pair is made.
        /// </summary>
        public static AmtStoredCert FindCiraRootCert(AmtStoredCert[] trustedCerts)
        {
            if (trustedCerts == null) return null;
            foreach (AmtStoredCert cert in trustedCerts)
            {
                if ((cert != null) && (cert.Certificate != null) && (cert.Certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) == CiraRootCertCommonName)) return cert;
            }
            return null;
        }

        /// <summary>
        /// Reaches Intel AMT directly at the address it said hello from, unless direct routing is
        /// off or no address is known; then through a mini router over the mesh.
        /// </summary>
        private bool Connect(int amtPort, bool tls)
        {
            string host;
            int port;
            if ((_helloIp != null) && !_server.DisableDirectRouting)
            {
                host = _helloIp.Address.ToString();
                port = amtPort;
            }
            else
            {
                if (_router == null) _router = _server.StartRouter(_slot, _record.NodeId, amtPort, _record.Username, _record.UserId, true);
                if (_router == null) return false;
                host = Globals.LoopBackIp;
                port = _router.LocalPort;
            }

            _host = host;
            _port = port;
            _server.State(EventSeverity.Information, _slot, $"Connecting to Intel AMT {host}:{port} ({amtPort}) : {_endpointString}.");
            _system = new AmtSystem(host, port, amtPort, _record.Credentials.UserName, _record.Credentials.Password, tls, CentralManageabilityServer.mtlsCertificate, _record.NodeId);
            _system.Connect();
            int waited = 0;
            while ((_system.State == AmtSystemObjState.Connecting) && (waited < ConnectTimeoutInMilliseconds))
            {
                Thread.Sleep(ConnectPollInMilliseconds);
                waited += ConnectPollInMilliseconds;
            }
            return _system.State == AmtSystemObjState.Connected;
        }

        private void Disconnect()
        {
            try { if (_system != null) _system.Disconnect(); } catch (Exception) { }
            _system = null;
            if (_router != null) { _router.Dispose(); _router = null; }
        }
    }
}
