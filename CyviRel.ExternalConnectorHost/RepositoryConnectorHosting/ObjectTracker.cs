using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System.Collections.Concurrent;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Keeps the connections whose objects are tracked for indexing.
    /// </summary>
    internal class ObjectTracker
    {
        private readonly ConcurrentDictionary<string, RemoteHandle<IRepositoryConnection>> trackedConnections =
            new ConcurrentDictionary<string, RemoteHandle<IRepositoryConnection>>();

        /// <summary>
        /// Tracks the connection under the id, or stops tracking the id when the handle is null.
        /// </summary>
        /// <param name="connectionId">The connection id.</param>
        /// <param name="connectionHandle">The connection; null if it is disabled or gone.</param>
        public void UpdateTrackingState(string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle)
        {
            if (connectionHandle == null)
            {
                this.trackedConnections.TryRemove(connectionId, out _);
            }
            else
            {
                this.trackedConnections[connectionId] = connectionHandle;
            }
        }
    }
}
