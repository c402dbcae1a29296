/*
 * Exposes only connection lookup from a ConnectionCache. TryGetConnection forwards to the cache,
 * which yields a connection only when it is cached, can open sessions and is not marked
 * unresponsive.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public class ConnectionCacheProbe
    {
        private ConnectionCache cache;

        internal ConnectionCacheProbe(ConnectionCache cache)
        {
            this.cache = cache;
        }

        public bool TryGetConnection(string connectionId, out StoredConnection connection)
        {
            return this.cache.TryGetConnection(connectionId, out connection);
        }
    }
}
