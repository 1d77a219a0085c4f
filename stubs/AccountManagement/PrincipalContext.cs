// Stand-in for System.DirectoryServices.AccountManagement (not in Mono). There is no directory here:
// a context names its store and holds no connection.
namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }

        public ContextType ContextType { get; }

        public string Name { get; }

        public void Dispose()
        {
        }
    }
}
