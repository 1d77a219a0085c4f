/*
 * User ACL operations. The three custom-account methods return an AmtSetupResult and give back
 * data through out parameters, which C# requires them to assign on every normal return.
 */
using System.Net;
using ManageabilityStack;
using static ManageabilityStack.AmtSecurityAdmin;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IUserAclManager
    {
        AmtCallStatus RemoveAllUserAclEntries();
        AmtSetupResult SetupCustomUserAccount(string targetName, out NetworkCredential cred);
        AmtSetupResult GetTargetCustomUserAccount(string targetName, out AmtUserAcl userAcl);
        AmtSetupResult CreateCustomUserAccount(string targetName, AmtUserAcl existingUserAcl, out NetworkCredential cred);
    }
}
