using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.SessionCache;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A session of one user to one connection, with what the calls through it need. Close gives
    /// the session back to the session cache; disposing a context that was not closed, e.g. after
    /// a failure, drops the session.
    /// </summary>
    public class RepositoryConnectorContext : IDisposable
    {
        private readonly CacheableSession session;
        private readonly Action<CacheableSession> returnSessionToCache;
        private MappedRepositoryConnectorDeclaration mappedDeclaration;
        private bool closed;

        internal RepositoryConnectorContext(
            RepositoryConnectorHost host,
            string connectionId,
            bool canUserSeeAllObjects,
            RemoteHandle<IRepositoryConnection> connection,
            RemoteHandle<RepositoryConnectorDeclaration> declaration,
            CacheableSession session,
            Action<CacheableSession> returnSessionToCache)
        {
            this.Host = host;
            this.ConnectionId = connectionId;
            this.CanUserSeeAllObjects = canUserSeeAllObjects;
            this.Connection = connection;
            this.Declaration = declaration;
            this.session = session;
            this.returnSessionToCache = returnSessionToCache;
        }

        public RepositoryConnectorHost Host { get; }

        public string ConnectionId { get; }

        /// <summary>
        /// Gets whether the user can see every object of the repository.
        /// </summary>
        public bool CanUserSeeAllObjects { get; }

        public RemoteHandle<IRepositoryConnection> Connection { get; }

        public RemoteHandle<RepositoryConnectorDeclaration> Declaration { get; }

        /// <summary>
        /// Gets the declaration mapped onto the vault; mapped on first use.
        /// </summary>
        public MappedRepositoryConnectorDeclaration MappedDeclaration => this.mappedDeclaration ?? (this.mappedDeclaration = new MappedRepositoryConnectorDeclaration(this.Declaration));

        /// <summary>
        /// Gets the user's session.
        /// </summary>
        public IRepositorySession Session => this.session.Session.Value;

        /// <summary>
        /// Gets the source of folder data, i.e. the session.
        /// </summary>
        public IRepositorySession AcquireFolderSource()
        {
            return this.Session;
        }

        /// <summary>
        /// Gives the session back to the session cache; once only.
        /// </summary>
        public void Close()
        {
            if (!this.closed)
            {
                this.closed = true;
                this.returnSessionToCache(this.session);
            }
        }

        public void Dispose()
        {
            if (!this.closed)
            {
                this.closed = true;
                this.session.Session.Dispose();
            }
        }
    }
}
