/*
 * Exposes the user ACL, password digest and disconnect operations of one AmtSystem through
 * IWsManWrapperForUserAcl; each method forwards directly to the system or its SecurityAdmin and
 * returns the result unchanged.
 */
using ManageabilityStack;

namespace MeshManageabilityServer.code.WsMan
{
	public class WsManWrapperForUserAcl : IWsManWrapperForUserAcl
	{
        private readonly AmtSystem _system;

        public WsManWrapperForUserAcl(AmtSystem system)
		{
            _system = system;
		}
        /// <summary>
        /// Disconnects the AmtSystem given to the constructor, which also affects any other wrapper
        /// holding that same instance.
        /// </summary>
        public void Disconnect()
        {
            _system.Disconnect();
        }

        public AmtCallStatus RemoveAllUserAclEntries()
        {
            return _system.SecurityAdmin.RemoveAllUserAclEntries();
        }

        public string GetAdminAclEntry()
        {
            return _system.SecurityAdmin.GetAdminAclEntry();
        }

        public AmtCallStatus GetUserAclEntries(out AmtSecurityAdmin.AmtUserAcl[] amtUserAcls)
        {
            return _system.SecurityAdmin.GetUserAclEntries(out amtUserAcls);
        }

        public AmtCallStatus UpdateUserAclEntry(AmtSecurityAdmin.AmtUserAcl userAcl)
        {
            return _system.SecurityAdmin.UpdateUserAclEntry(userAcl);
        }

        public AmtCallStatus AddUserAclEntry(AmtSecurityAdmin.AmtUserAcl userAcl)
        {
            return _system.SecurityAdmin.AddUserAclEntry(userAcl);
        }

        /// <summary>
        /// Reads the wrapped system's Username property instead of calling SecurityAdmin.
        /// </summary>
        public string GetCurrentUserName()
        {
            return _system.Username;
        }

        public byte[] ComputerPasswordDigest(string username, string password)
        {
            return _system.SecurityAdmin.ComputerPasswordDigest(username, password);
        }
    }

}
