/*
 * Changes the admin account password on an Intel AMT endpoint and checks that the current WS-Man
 * user is the firmware's admin account. SetPasswordToEndpoint reads the password stored in the
 * endpoint group's provisioning profile, or generates a random one. It writes that password to the
 * firmware and saves it, encrypted, into the endpoint's own profile. It then replaces the caller's
 * AmtSystem with one that logs in using the new password. CheckAdminAccount retries the
 * admin-account check when it throws and reports progress through the central server's State
 * events. Failures in the password path are raised as AdminAclException, with host and port
 * appended.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code;
using MeshServersCommon.code.CustomException;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.code.ServerSettings;
using ManageabilityStack;
using MeshManageabilityServer.code.WsMan;
using static MeshServersCommon.code.AesGcmKey;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class AdminAclManager : IAdminAclManager
    {
        /// <summary>
        /// Total number of tries CheckAdminAccount makes when the check keeps throwing; a completed
        /// check ends the loop early.
        /// </summary>
        private const int Round2ProvisionRetryAttempts = 3;

        private readonly IEndpointRepository _endpointRepository;
        private readonly IEndpointAmtSetupRepository _endpointAmtSetupRepository;
        private readonly ICentralManageabilityServer _centralManageabilityServer;
        private readonly IWsManWrapperForUserAcl _wsManWrapperForUserAcl;
        private readonly int _slot;
        private readonly string _endpointString;

        /// <summary>
        /// Only commonData is required; each repository or wrapper left null is replaced by its
        /// default implementation, and the WS-Man wrapper is bound to commonData.MyAmtSystem.
        /// </summary>
        public AdminAclManager(AmtSetupCommonData commonData, IEndpointAmtSetupRepository endpointAmtRepository = null, 
            IEndpointRepository endpointRepository = null, IWsManWrapperForUserAcl wsManWrapperForUserAcl = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException("commonData");
            }
            _endpointAmtSetupRepository = endpointAmtRepository ?? new EndpointAmtSetupRepository();
            _endpointRepository = endpointRepository ?? new EndpointRepository();
            _wsManWrapperForUserAcl = wsManWrapperForUserAcl ?? new WsManWrapperForUserAcl(commonData.MyAmtSystem);
            _centralManageabilityServer = commonData.CentralManageabilityServer;
            _slot = commonData.Slot;
            _endpointString = commonData.EndpointString;
        }

        #region Public
        /// <summary>
        /// The system parameter is passed by ref because it is disconnected and replaced by a new
        /// connection that uses the new password, so the caller keeps working with the reconnected
        /// object.
        /// </summary>
        public void SetPasswordToEndpoint(AmtSetupRecord amtSetupRecord, MiniMeshRouter router, ManageabilityServerSettings serverSettings, ref AmtSystem system, string adminUsername,
            string hostname, int port, int amtPort, int slot, bool tls)
        {
            IAesGcmEncryption aesGcmEncryption = new AesGcmEncryption();
            RandomStringGenerator randomStringGenerator = new RandomStringGenerator();

            // Only the call status is checked here; a non-SUCCESS status stops the method before
            // anything is changed.
            var amtCallStatus = system.SecurityAdmin.GetUserAclEntries(out ManageabilityStack.AmtSecurityAdmin.AmtUserAcl[] acls);
            ValidateAmtCallStatus(amtCallStatus, "Unable to get user Acl entries. ", hostname, port);

            if (!_endpointRepository.GetEndpointInformation(amtSetupRecord.NodeId, out PolicyInfoBlock policyInfoBlock, out NodeInfoBlock myNodeInfoBlock))
            {
                throw new AdminAclException("Unable to find endpoint in database. " + hostname + ":" + port);
            }

            // The group profile is looked up through the endpoint's TrustedPolicyHex, not its node
            // id; its "AP" entry holds the encrypted setup password.
            var epProfile = MeshServersCommon.MeshDatabase.GetAmtProvisioningProfileStringByEPId(new EmaUtils().HexToByteArray(myNodeInfoBlock.TrustedPolicyHex));
            ValidateEndpointProfileExist(epProfile, "Unable to find endpoint group profile in database. ", hostname, port);

            var map = MeshSettings.DecodeProfile(epProfile, true);
            var setupAclPassword = aesGcmEncryption.Decrypt(map["AP"].ToString(), Key.gcmkey);
            // A random password is used only when the setup record asks for one; otherwise the
            // group's decrypted setup password becomes the admin password.
            var aclPassword = amtSetupRecord.IsAdminPasswordRandom ? randomStringGenerator.GenerateAmtRandomPassword() : setupAclPassword;
            amtCallStatus = system.SecurityAdmin.SetAdminAclEntryEx(adminUsername, aclPassword);
            ValidateAmtCallStatus(amtCallStatus, "Unable to set admin Acl entry. ", hostname, port);

            // This second lookup uses the endpoint's own node id, so the new password is stored
            // per endpoint and not in the shared group profile.
            var profile = MeshServersCommon.MeshDatabase.GetAmtProvisioningProfileStringByEPId(amtSetupRecord.NodeId);
            ValidateEndpointProfileExist(profile, "Unable to find endpoint profile in database. ", hostname, port);

            var profileMap = MeshSettings.DecodeProfile(profile, true);
            profileMap["AP"] = aesGcmEncryption.Encrypt(aclPassword, Key.gcmkey);

            var mebxPasswordState = _endpointAmtSetupRepository.GetMebxPasswordStateByEpId(amtSetupRecord.NodeId);
            // With no MEBx password state stored, the profile is still written back; 0 is no
            // MebxPasswordState, so the stored state is left as it is.
            MeshServersCommon.MeshDatabase.UpdateAmtProvisioningProfileStringByEPId(amtSetupRecord.NodeId, MeshSettings.EncodeProfile(profileMap), mebxPasswordState.GetValueOrDefault());

            system.Disconnect();
            // With a router present, the connection goes to the local loopback address instead of
            // the endpoint's hostname.
            system = new AmtSystem(router != null ? "127.0.0.1" : hostname, port, amtPort, adminUsername, aclPassword, tls, CentralManageabilityServer.mtlsCertificate, amtSetupRecord.NodeId);
            
            system.Connect();
            // Connect returns at once; this polls every two seconds until the connection attempt
            // leaves Connecting, with no upper time limit.
            while (system.State == AmtSystemObjState.Connecting)
            {
                Thread.Sleep(2000);
            }
            // Anything but Connected means the new password was refused or the host was unreachable.
            if (system.State != AmtSystemObjState.Connected)
            {
                throw new AdminAclException("Unable to connect to Intel AMT computer for change password. " + hostname + ":" + port);
            }
        }

        /// <summary>
        /// Tries up to three times. A match sets attempts to 0, so --attempts gives -1, the loop
        /// ends and -1 != 0 returns Completed. If every try throws, attempts steps 3, 2, 1, then 0,
        /// the warning is logged only on the last try, and 0 returns FailAfterMaxRetries. A
        /// mismatch disconnects and returns NoAdminAccount at once, with no retry.
        /// </summary>
        public AmtSetupResult CheckAdminAccount()
        {
            var attempts = Round2ProvisionRetryAttempts;
            _centralManageabilityServer.State(SoftwareManager.EventSeverity.Information, _slot, "Checking user account : " + _endpointString + ".", null);
            do
            {
                try
                {
                    if (_wsManWrapperForUserAcl.GetAdminAclEntry() != _wsManWrapperForUserAcl.GetCurrentUserName())
                    {
                        _wsManWrapperForUserAcl.Disconnect();
                        _centralManageabilityServer.State(SoftwareManager.EventSeverity.Warning, _slot, "No administrator account : " + _endpointString + ".", null);
                        return AmtSetupResult.NoAdminAccount;
                    }
                    attempts = 0;
                }
                catch (Exception e)
                {
                    if (attempts == 1)
                    {
                        _centralManageabilityServer.State(SoftwareManager.EventSeverity.Warning, _slot, "Failed to check admin account : " + _endpointString + ".", e);
                    }
                }
            }
            while (--attempts > 0);

            return attempts != 0 ? AmtSetupResult.Completed : AmtSetupResult.FailAfterMaxRetries;
        }

        #endregion Public

        /// <summary>
        /// Null or empty profiles are both treated as missing.
        /// </summary>
        private void ValidateEndpointProfileExist(string profile, string message, string hostname, int port)
        {
            if (string.IsNullOrEmpty(profile))
            {
                throw new AdminAclException(message + hostname + ":" + port);
            }
        }

        /// <summary>
        /// Any status other than SUCCESS, including partial or unsupported results, becomes an
        /// exception.
        /// </summary>
        private void ValidateAmtCallStatus(AmtCallStatus amtCallStatus, string message, string hostname, int port)
        {
            if (amtCallStatus != AmtCallStatus.SUCCESS)
            {
                throw new AdminAclException(message + hostname + ":" + port);
            }
        }
    }
}
