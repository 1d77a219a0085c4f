/*
 * Manages AMT user ACL entries for one endpoint through a WS-Management wrapper.
 * SetupCustomUserAccount first looks up an entry by exact username, then either updates it or adds
 * a new one. Either way, the account gets a freshly generated password, any-access permission and
 * the Redirection and AdminSetup realms. Failures on the device drop the wrapper's session, are
 * reported to the central server with the slot and endpoint string, and are returned as
 * AmtSetupResult values.
 */
using System;
using System.Net;
using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;
using MeshInterface;
using MeshServersCommon;
using static MeshServersCommon.SoftwareManager;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshManageabilityServer.code.WsMan;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class UserAclManager : IUserAclManager
    {
        private readonly ICentralManageabilityServer _centralManageabilityServer;
        private readonly IWsManWrapperForUserAcl _wsManWrapperForUserAcl;
        private readonly int _slot;

        private readonly string _endpointString;

        /// <summary>
        ///     Initiate the user ACL manager
        /// </summary>
        /// <param name="commonData">commonData</param>
        /// <param name="wsManWrapperForUserAcl">IWsManWrapperForUserAcl</param>
        public UserAclManager(AmtSetupCommonData commonData, IWsManWrapperForUserAcl wsManWrapperForUserAcl = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException(nameof(commonData));
            }

            // Without an injected wrapper, one is built on commonData.MyAmtSystem.
            _wsManWrapperForUserAcl = wsManWrapperForUserAcl ?? new WsManWrapperForUserAcl(commonData.MyAmtSystem);
            _centralManageabilityServer = commonData.CentralManageabilityServer;
            _slot = commonData.Slot;
            _endpointString = commonData.EndpointString;
        }

        //Remove all ACL entries
        public AmtCallStatus RemoveAllUserAclEntries()
        {
            // Exceptions are caught and reported as INTERNAL_ERROR; otherwise the wrapper's status
            // is returned unchanged.
            try
            {
                _centralManageabilityServer.State(EventSeverity.Console, _slot,
                    $"Remove all user ACL entries : {_endpointString}.");
                return _wsManWrapperForUserAcl.RemoveAllUserAclEntries();
            }
            catch (Exception ex)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Fail to remove all user ACL entries : {_endpointString}.", ex);
                return AmtCallStatus.INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// cred stays null when the lookup fails. Otherwise it is filled by
        /// CreateCustomUserAccount, even if that call then fails, so callers must check the
        /// returned status first.
        /// </summary>
        public AmtSetupResult SetupCustomUserAccount(string targetName, out NetworkCredential cred)
        {
            cred = null;
            var status = GetTargetCustomUserAccount(targetName, out var userAcl);
            if (status != AmtSetupResult.Completed)
            {
                return status;
            }

            return CreateCustomUserAccount(targetName, userAcl, out cred);
        }

        /// <summary>
        /// Returns Completed whether or not the account exists; userAcl is null when no entry
        /// matches. Only a failure to list the entries returns an error, after disconnecting.
        /// </summary>
        public AmtSetupResult GetTargetCustomUserAccount(string targetName, out AmtUserAcl userAcl)
        {
            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"Checking user accounts : {_endpointString}.");
            userAcl = null;
            var ret = _wsManWrapperForUserAcl.GetUserAclEntries(out var aclList);
            if (ret != AmtCallStatus.SUCCESS)
            {
                _wsManWrapperForUserAcl.Disconnect();
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Failed to get the ACL list : {_endpointString}.");
                return AmtSetupResult.CannotGetUserAclEntries;
            }

            foreach (var iterUserAclEntry in aclList)
            {
                // Usernames match with case-sensitive ordinal equality, and the first match is
                // kept.
                if (iterUserAclEntry.Username.Equals(targetName))
                {
                    userAcl = iterUserAclEntry;
                    break;
                }
            }
            return AmtSetupResult.Completed;
        }
        
        /// <summary>
        /// Every call generates a new random password, so updating an existing account replaces its
        /// password. cred carries the new username and password back even when the device call
        /// fails.
        /// </summary>
        public AmtSetupResult CreateCustomUserAccount(string targetName, AmtUserAcl existingUserAcl, out NetworkCredential cred)
        {
            cred = new NetworkCredential();

            var randomStringGenerator = new RandomStringGenerator();
            cred.UserName = targetName;
            cred.Password = randomStringGenerator.GenerateAmtRandomPassword();
            var realm = new[] {AmtUserAclRealm.Redirection, AmtUserAclRealm.AdminSetup};

            _centralManageabilityServer.State(EventSeverity.Console, _slot,
                $"Creating new AMT user account: \"{targetName}\" : {_endpointString}.");

            AmtCallStatus ret;

            if (existingUserAcl != null)
            {
                //Update existing user
                existingUserAcl.Password = cred.Password;
                existingUserAcl.AccessPermission = AccessPermissionType.AnyAccessPermission;
                existingUserAcl.Realms = realm;
                // The digest is recomputed from the username and the new password, so it stays
                // consistent with the Password just set.
                existingUserAcl.PasswordDigest =
                    _wsManWrapperForUserAcl.ComputerPasswordDigest(existingUserAcl.Username, existingUserAcl.Password);

                ret = _wsManWrapperForUserAcl.UpdateUserAclEntry(existingUserAcl);
                if (ret == AmtCallStatus.SUCCESS)
                {
                    return AmtSetupResult.Completed;
                }

                _wsManWrapperForUserAcl.Disconnect();
                _centralManageabilityServer.State(EventSeverity.Error, _slot,
                    $"Failed to update existing account. Status = {ret} : {_endpointString}.");
                return AmtSetupResult.CannotUpdateUserAclEntry;
            }

            //Create new user
            var userAcl = new AmtUserAcl(cred.UserName,
                cred.Password,
                AccessPermissionType.AnyAccessPermission,  // if need to set different permissions, hard code limited permissions!
                realm);

            // A new entry is added only when no existing entry was passed in; failure disconnects
            // and returns CannotCreateUserAclEntry.
            ret = _wsManWrapperForUserAcl.AddUserAclEntry(userAcl);
            if (ret == AmtCallStatus.SUCCESS)
            {
                return AmtSetupResult.Completed;
            }

            _wsManWrapperForUserAcl.Disconnect();
            _centralManageabilityServer.State(EventSeverity.Error, _slot,
                $"Failed to create account. Status = {ret} : {_endpointString}.");
            return AmtSetupResult.CannotCreateUserAclEntry;
        }
    }
}
