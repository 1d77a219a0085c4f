// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): the store a principal context reads.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }
}
