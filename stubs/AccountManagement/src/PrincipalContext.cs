// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// Opening a domain context fails the way an unreachable domain does: PrincipalServerDownException.
namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            throw PrincipalServerDownException.For(name);
        }

        /// <summary>The domain the context was opened for.</summary>
        public string Name { get; }

        public void Dispose()
        {
        }
    }
}
