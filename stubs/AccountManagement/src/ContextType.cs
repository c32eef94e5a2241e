// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// The plugin only ever opens domain contexts (ContextType.Domain), so that is the only store type
// defined; the value matches the framework's.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1,
    }
}
