using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.Common;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.SessionCache;
using CyviRel.ExternalConnectorHost.TerminologyProviderHosting;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Hosts the repository connections that the applications' repository connector services
    /// declare: it keeps the connections, their sessions, events and indexers, and serves the
    /// server's calls on external objects.
    /// </summary>
    public sealed partial class RepositoryConnectorHost : MarshalByRefObject, IServiceHost, IDisposable
    {
        /// <summary>
        /// Determines whether a service is recognizable by this host.
        /// </summary>
        /// <param name="service">The service to test.</param>
        /// <returns>True for repository connector services.</returns>
        internal static bool IsRecognizableService(IService service)
        {
            return service is IRepositoryConnectorService;
        }

        /// <summary>
        /// Cancelled when the host prepares to stop; the connection cache and the indexers link
        /// their own tokens to it.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        private IRemoteDomainMap domainMap;
        private INativeConverter nativeConverter;
        private ObjectTracker objectTracker;
        private ContentIndexerCollection contentIndexers;
        private ConnectionCache connections;
        private ConnectionCacheProbe connectionProbe;
        private RepositorySessionCache sessions;
        private bool disposed;

        /// <summary>
        /// Construct the host. The events exist from here on, because the caches created at
        /// start subscribe to them.
        /// </summary>
        /// <param name="applicationHost">The application host that we're attached to.</param>
        public RepositoryConnectorHost(ApplicationHost applicationHost)
        {
            this.ApplicationHost = applicationHost;
            this.Events = new RepositoryConnectorHostEvents(this);
        }

        /// <summary>
        /// Gets the application host that we're attached to.
        /// </summary>
        public ApplicationHost ApplicationHost { get; }

        /// <summary>
        /// Gets the interface used to access vault data from the server.
        /// </summary>
        public IServerVaultDataAccess ServerVaultDataAccess => this.ApplicationHost.ServerVaultDataAccess;

        /// <summary>
        /// Gets the events of the host and its connections.
        /// </summary>
        public RepositoryConnectorHostEvents Events { get; }

        /// <summary>
        /// Gets the token that is cancelled when the host prepares to stop.
        /// </summary>
        public CancellationToken StopToken => this.stop.Token;

        /// <summary>
        /// Start the service host and open the connections of the given services.
        /// </summary>
        /// <param name="systemAdminVault">The vault used when creating the connections.</param>
        /// <param name="nativeConverter">Converter for server-related legacy API objects.</param>
        /// <param name="domainMap">Access to the application domains.</param>
        /// <param name="appInfoWithServiceHandles">The services with their applications.</param>
        public void Start(
            Vault systemAdminVault,
            INativeConverter nativeConverter,
            IRemoteDomainMap domainMap,
            IEnumerable<Tuple<VaultApplicationInfo, RemoteHandle<IService>>> appInfoWithServiceHandles)
        {
            this.domainMap = domainMap;
            this.nativeConverter = nativeConverter;
            this.objectTracker = new ObjectTracker();
            this.contentIndexers = new ContentIndexerCollection(this, this.ServerVaultDataAccess);
            this.connections = new ConnectionCache(this, this.contentIndexers, this.objectTracker, this.domainMap);
            this.connectionProbe = new ConnectionCacheProbe(this.connections);
            this.sessions = new RepositorySessionCache(this);

            foreach (var item in appInfoWithServiceHandles)
            {
                if (IsRecognizableService(item.Item2.Value))
                {
                    this.CreateConnectionsFromService(systemAdminVault, item.Item2, item.Item1);
                }
            }
        }

        /// <summary>
        /// Call this before <see cref="Stop"/>: no critical tasks are started after this.
        /// </summary>
        public void PrepareToStop()
        {
            this.stop.Cancel();
        }

        /// <summary>
        /// Stop the service host: the indexers are cancelled, waited for and disposed.
        /// </summary>
        public void Stop(Vault permanentVault)
        {
            if (!this.stop.IsCancellationRequested)
            {
                this.stop.Cancel();
            }
            this.contentIndexers?.Dispose();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.disposed = true;
                this.contentIndexers?.Dispose();
                this.Events.Dispose();
                this.stop.Dispose();
            }
        }

        /// <summary>
        /// Opens the connections that the given service declares.
        /// </summary>
        public void CreateConnectionsFromService(Vault adminVault, RemoteHandle<IService> service, IApplicationContext appInfo)
        {
            this.connections.CreateConnectionsFromService(adminVault, service, appInfo);
        }

        /// <summary>
        /// Gets the ids of the open connections that are not among the given ones.
        /// </summary>
        public IEnumerable<string> FindRemovedConnections(HashSet<string> existingConnectionIds)
        {
            return this.connections.FindRemovedConnections(existingConnectionIds);
        }

        /// <summary>
        /// Recreates (recreate true) or drops the connection.
        /// </summary>
        public void InvalidateConnection(
            IOperationContext operationContext,
            IRepositoryConnectorService serviceCbn,
            IApplicationContext applicationContextCbn,
            Guid applicationGuid,
            string connectionId,
            bool recreate)
        {
            this.connections.InvalidateConnection(operationContext, serviceCbn, applicationContextCbn, applicationGuid, connectionId, recreate);
        }

        /// <summary>
        /// Gets the status of the connection.
        /// </summary>
        public ConnectionStatus GetConnectionStatus(string connectionId)
        {
            return this.connections.GetConnectionStatus(connectionId);
        }

        /// <summary>
        /// Gets the terms of a connection's thesaurus.
        /// </summary>
        public IEnumerable<Term> GetSupportedTerms(CallContext ctx, string instance, string baseTerm, TermRelationFlags flags)
        {
            // An unknown or unusable connection, or one without a terminology, has no terms.
            IThesaurus thesaurus = (this.connections?.GetConnection(instance, false)?.Connection as ITerminology)?.Thesaurus;
            return thesaurus != null ? TermHelper.GetTerms(baseTerm, flags, thesaurus) : new List<Term>();
        }

        /// <summary>
        /// Creates the context of a call that the server makes for the given user.
        /// </summary>
        public CallContext CreateCallContext(CallInformation callInformation)
        {
            return new CallContext(callInformation, this.ServerVaultDataAccess);
        }

        /// <summary>
        /// Gets a name of the connection for reports. Never throws: an unknown or unusable
        /// connection is named by its id.
        /// </summary>
        public string GetConnectionFullNameAndId(string connectionId)
        {
            try
            {
                StoredConnection connection = this.connections?.GetConnection(connectionId, false);
                return connection?.GetConnectionFullNameAndId() ?? connectionId;
            }
            catch (Exception)
            {
                return connectionId;
            }
        }

        /// <summary>
        /// Gets the events of one connection; the same object on every call.
        /// </summary>
        public ConnectionEvents ConnectionEvents(string connectionId)
        {
            return this.Events.ForSystem(connectionId);
        }

        /// <summary>
        /// Gets a usable connection.
        /// </summary>
        /// <param name="connectionId">The connection id.</param>
        /// <param name="throwIfNotFound">Whether to throw, rather than return null, when the connection is unknown, disabled or non-responsive.</param>
        public StoredConnection GetConnection(string connectionId, bool throwIfNotFound = true)
        {
            return this.connections.GetConnection(connectionId, throwIfNotFound);
        }

        /// <summary>
        /// Tries to get a usable connection.
        /// </summary>
        public bool TryGetConnection(string connectionId, out StoredConnection connection)
        {
            return this.connectionProbe.TryGetConnection(connectionId, out connection);
        }

        /// <summary>
        /// Gets the GUID of the vault.
        /// </summary>
        public string GetVaultGuid()
        {
            return this.ApplicationHost.ErrorReporter.VaultGuid;
        }

        /// <summary>
        /// Makes a cheap call to the connection without user interaction; throws if it fails.
        /// </summary>
        public void PingNoUserInteraction(CallContext ctx, StoredConnection connection)
        {
            // A new session of the background user, so that neither the cache nor the connection's
            // status stands in the way; refused credentials are an answer too.
            AuthenticationHelper.ForBackgroundUser(connection.Id, connection.ConnectionHandle, this, AuthenticationHelper.OnError.ReturnDefault,
                userConfiguration => connection.Connection.Open(userConfiguration).GetCurrentUserData(new HostUserDataRequest().SetUserInfo(RequestPartUsage.Required)));
        }

        /// <summary>
        /// Gets a context with a session of the call's user to the connection: a cached session,
        /// or a new one opened with the given authentication data or else the data the server keeps.
        /// Closing the context gives the session back to the cache.
        /// </summary>
        public RepositoryConnectorContext GetContext(CallContext ctx, string connectionId, ExtensionAuthenticationResponse earData = null)
        {
            StoredConnection connection = this.GetConnection(connectionId);
            EffectiveUser user = AuthenticationHelper.ResolveEffectiveUser(ctx, connectionId, connection.ConnectionHandle, out bool serviceAccountInUse);
            CacheableSession session;
            try
            {
                session = this.sessions.GetSession(user, ctx, new ConnectionContext(connection), earData, false, false, ExplicitLogin.No, DenyUserInteraction.No);
            }
            catch (Exception ex)
            {
                // Stored credentials that the connector refused are removed; a failure that may be
                // a timeout gets the connection's responsiveness tested.
                if (earData == null && ex is ConnectorException connectorException && AuthenticationHelper.CanRemoveInvalidCredentials(user, connectorException))
                {
                    AuthenticationHelper.RemoveInvalidCredentials(ctx, user, connectionId, connection.ConnectionHandle, this);
                }
                this.Events.RaiseOperationFailedEvent(connectionId, ex);
                throw;
            }
            return new RepositoryConnectorContext(this, connectionId, ctx.CallInformation.UserCanSeeAllObjects, connection.ConnectionHandle,
                connection.Declaration,
                session, returned => this.sessions.ReturnSessionToCache(user, connectionId, returned));
        }
    }
}
