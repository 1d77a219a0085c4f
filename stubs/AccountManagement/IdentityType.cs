// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): how FindByIdentity reads its value.
namespace System.DirectoryServices.AccountManagement
{
    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }
}
