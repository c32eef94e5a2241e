// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// The type GetAuthorizationGroups returns; never produced here, since every search fails first.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        internal PrincipalSearchResult()
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Enumerable.Empty<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
