// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): a user account of the directory.
namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : Principal
    {
    }
}
