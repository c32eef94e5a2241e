// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// PrincipalServerDownException is what every directory operation here ends in. As in the
// framework, PrincipalException is an abstract SystemException.
namespace System.DirectoryServices.AccountManagement
{
    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException()
        {
        }

        protected PrincipalException(string message) : base(message)
        {
        }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        private const string DefaultMessage = "The server could not be contacted.";

        public PrincipalServerDownException() : base(DefaultMessage)
        {
        }

        public PrincipalServerDownException(string message) : base(message)
        {
        }

        internal static PrincipalServerDownException For(string domain)
        {
            return new PrincipalServerDownException(string.IsNullOrEmpty(domain)
                ? DefaultMessage + " (No domain controller is reachable on this machine.)"
                : DefaultMessage + " (No domain controller is reachable for domain '" + domain + "'.)");
        }
    }
}
