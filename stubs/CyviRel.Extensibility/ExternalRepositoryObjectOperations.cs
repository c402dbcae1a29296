// Stand-in for CyviRel.Extensibility.ExternalRepositories: the operations of a connector's session that change objects (delete, undelete, locks).
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Each operation answers one response per object, in order: on success the object's data
    /// after the operation (none for an object that is gone), otherwise the error.
    /// </summary>
    public partial interface IRepositorySession
    {
        IEnumerable<ObjectVersionDataResponse> DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool destroyPermanently);

        IEnumerable<ObjectVersionDataResponse> UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects);

        IEnumerable<ObjectVersionDataResponse> LockObjects(IReadOnlyList<ObjectVersionIdentity> objects);

        IEnumerable<ObjectVersionDataResponse> ReleaseLocks(IReadOnlyList<ObjectVersionIdentity> objects);

        /// <summary>
        /// Discards the locks; with force also those of other users.
        /// </summary>
        IEnumerable<ObjectVersionDataResponse> DiscardLocks(IReadOnlyList<ObjectVersionIdentity> objects, bool force);
    }
}
