// Stand-in for a domain directory (System.DirectoryServices.AccountManagement), which Mono does not
// have: the members PCReporter calls. The domain's groups are the "groups" of the "directory"
// section of the WINDOWS_HOST_STATE file (Name, IsSecurityGroup).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name) { }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        public string Name { get; set; }

        public void Dispose() { }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) { }

        public bool? IsSecurityGroup { get; set; }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> principals;

        internal PrincipalSearchResult(List<T> principals)
        {
            this.principals = principals;
        }

        public IEnumerator<T> GetEnumerator() => principals.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly GroupPrincipal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = (GroupPrincipal)queryFilter;
        }

        /// <summary>
        /// The groups that match the filter's IsSecurityGroup, when it is set.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(HostState.Objects("directory", "groups")
                .Where(g => queryFilter.IsSecurityGroup == null || (bool?)g["IsSecurityGroup"] == queryFilter.IsSecurityGroup)
                .Select(g => (Principal)new GroupPrincipal(null) { Name = (string)g["Name"], IsSecurityGroup = (bool?)g["IsSecurityGroup"] })
                .ToList());
        }

        public void Dispose() { }
    }
}
