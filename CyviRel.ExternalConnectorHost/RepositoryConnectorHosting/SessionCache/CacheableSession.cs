/*
 * Pairs a remote repository session handle with the cache generation it was created under. A
 * returned session is kept only while its connection's cache generation still matches.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.SessionCache
{
    /// <summary>
    /// A wrapper class for cached sessions
    /// </summary>
    public class CacheableSession
    {
        public int Generation { get; }
        public RemoteHandle<IRepositorySession> Session { get; }

        public CacheableSession(int generation, RemoteHandle<IRepositorySession> sessionHandle)
        {
            Generation = generation;
            Session = sessionHandle;
        }
    }
}
