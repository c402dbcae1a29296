// Stand-in for CyviRel.Extensibility.ExternalRepositories: the visibility checks of a connector's session that indexing relies on.
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    public partial interface IRepositorySession
    {
        /// <summary>
        /// Tells for each object version whether the user still sees it and which version is the
        /// latest one the user sees; one response per identity, in order.
        /// </summary>
        IEnumerable<VersionVisibilityCheckResponse> CheckVersionVisibility(IReadOnlyList<ObjectVersionIdentity> identities);
    }
}
