// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// No principal can be found here, so no instance of these types is ever handed out; the members
// exist for the callers to compile and JIT.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        internal Principal()
        {
        }

        public PrincipalContext Context { get; }

        public SecurityIdentifier Sid { get; }

        public System.Guid? Guid { get; }

        public string DistinguishedName { get; }

        /// <summary>The directory object behind the principal; the directory is unreachable.</summary>
        public object GetUnderlyingObject()
        {
            throw PrincipalServerDownException.For(Context?.Name);
        }

        public void Dispose()
        {
        }
    }
}
