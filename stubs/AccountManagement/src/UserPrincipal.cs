// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// Looking a user up, or asking the directory for its groups, fails the way an unreachable domain
// does: PrincipalServerDownException.
namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : Principal
    {
        internal UserPrincipal()
        {
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            throw PrincipalServerDownException.For(context.Name);
        }

        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            throw PrincipalServerDownException.For(Context?.Name);
        }
    }
}
