using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for User ACL entries using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForUserAcl
    {
        /// <summary>
        /// Disconnect from device.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Removes all the user ACL entries from the device.
        /// </summary>
        AmtCallStatus RemoveAllUserAclEntries();

        /// <summary>
	    /// Gets the admin user Acl entry.
	    /// </summary>
	    /// <returns>The admin user Acl entry.</returns>
	    string GetAdminAclEntry();

        /// <summary>
	    /// Gets all the user Acl entries.
	    /// </summary>
	    /// <returns>The all user Acl entries.</returns>
	    /// <param name="amtUserAcls">Amt user Acls.</param>
	    AmtCallStatus GetUserAclEntries(out AmtUserAcl[] amtUserAcls);

        /// <summary>
        /// Updates the user Acl entry.
        /// </summary>
        /// <param name="userAcl">The user Acl entry remote server discovery.</param>
        AmtCallStatus UpdateUserAclEntry(AmtUserAcl userAcl);

        /// <summary>
        /// Adds an user Acl entry.
        /// </summary>
        /// <param name="userAcl">The user Acl entry to remote server discovery.</param>
        AmtCallStatus AddUserAclEntry(AmtUserAcl userAcl);

        /// <summary>
        /// Gets current user's name.
        /// </summary>
        string GetCurrentUserName();

        /// <summary>
        ///  Computes a password digest for the amt admin user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password to compute.</param>
        /// <returns>Password expression hash.</returns>
        byte[] ComputerPasswordDigest(string username, string password);
    }
}
