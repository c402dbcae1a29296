/*
 * Keeps the host's repository connections keyed by connection id, together with the id lists each
 * connector service reports and a record of connections found unresponsive.
 * CreateConnectionsFromService opens and caches a service's connections, and InvalidateConnection
 * replaces or drops one while holding a lock on the connection dictionary. Lookups derive an
 * Enabled, Disabled, Undefined or NonResponsive status from these three maps. Operation failures
 * that look like timeouts, and lookups of connections already marked unresponsive, start throttled
 * background pings: a ping that fails or runs past its timeout records or refreshes the mark, and
 * one that succeeds clears it. Opening, replacing and cleaning up a connection also keep the
 * object tracker, content indexers and per-connection event handlers in step, and indexing-option
 * changes are reported to the server.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRelAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    class ConnectionCache
    {
        private readonly RepositoryConnectorHost host;
        /// <summary>
        /// Linked to the host's stop token, so background responsiveness tests that have not
        /// started yet are cancelled when the host stops.
        /// </summary>
        private readonly CancellationTokenSource stop;

        private readonly ContentIndexerCollection contentIndexers;
        private readonly ObjectTracker objectTracker;
        private readonly IRemoteDomainMap domainMap;

        /// <summary>
        /// Cached connections by id. CreateConnectionsFromService adds only connections that can
        /// open sessions, but InvalidateConnection stores any recreated one. The dictionary also
        /// serves as the lock object for FindRemovedConnections and InvalidateConnection; other
        /// members use its lock-free operations directly.
        /// </summary>
        private readonly ConcurrentDictionary<string, StoredConnection> connectionHandles =
            new ConcurrentDictionary<string, StoredConnection>();

        /// <summary>
        /// Service Guid string mapped to the full list of connection ids that service last
        /// reported, including ids that were skipped or failed to open. Each refresh replaces the
        /// list instead of editing it, and TryGetConnection uses it to tell Disabled from
        /// Undefined.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> connectionIdsByService =
            new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Connection id mapped to the latest unresponsiveness time and reason. An entry makes
        /// lookups report NonResponsive and hides the connection from GetConnections until a
        /// successful ping, a status-change event or cleanup removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, UnresponsiveConnection> unresponsiveConnections =
            new ConcurrentDictionary<string, UnresponsiveConnection>();

        /// <summary>
        /// One lock object per connection id, taken with Monitor.TryEnter so at most one
        /// responsiveness test per connection runs at a time; entries are added on first use and
        /// kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> responsivenessTestInProgress =
            new ConcurrentDictionary<string, object>();

        internal ConnectionCache(
            RepositoryConnectorHost host,
            ContentIndexerCollection contentIndexers,
            ObjectTracker objectTracker,
            IRemoteDomainMap domainMap)
        {
            this.host = host;
            this.stop = CancellationTokenSource.CreateLinkedTokenSource(host.StopToken);
            this.contentIndexers = contentIndexers;
            this.objectTracker = objectTracker;
            this.domainMap = domainMap;
            // Any status change event for a connection clears its unresponsive mark.
            this.host.Events.ConnectionStatusChanged += HandleConnectionStatusChanged;
        }

        /// <summary>
        /// Returns the number of active connections.
        /// </summary>
        /// <returns>The number of active connections.</returns>
        public int GetConnectionCount()
        {
            // Counts through GetConnections, so connections marked unresponsive are left out, and
            // counting may start background responsiveness tests for them.
            return this.GetConnections().Count();
        }

        /// <summary>
        /// Returns all active connections and sets up timeout tests if necessary.
        /// Use ConnectionCacheProbe instead unless aliveness tests are desired.
        /// </summary>
        public IEnumerable<KeyValuePair<string, StoredConnection>> GetConnections()
        {
            // Enumerating the ConcurrentDictionary does not lock it, so entries added or removed
            // during iteration may or may not be seen. The sequence is lazy: tests start only as
            // the caller iterates past marked entries.
            foreach (KeyValuePair<string, StoredConnection> pair in this.connectionHandles)
            {
                UnresponsiveConnection unresponsiveConnectionStatus;
                if (unresponsiveConnections.TryGetValue(pair.Key, out unresponsiveConnectionStatus))
                {
                    // Test the liveness.
                    this.TestConnectionReponsivenessAsync(pair.Value, unresponsiveConnectionStatus.UnresponsiveAt);
                    continue;
                }
                yield return pair;
            }
        }

        /// <summary>
        /// Gets the connection status.
        /// </summary>
        /// <param name="connectionId">The connection identifier.</param>
        /// <returns>The connection.</returns>
        public ConnectionStatus GetConnectionStatus(string connectionId)
        {
            ConnectionStatus status;
            StoredConnection connection;
            // The status is set on every path, including when the id is unknown; looking up an
            // unresponsive connection also starts a responsiveness test.
            this.TryGetConnection(connectionId, out status, out connection);
            return status;
        }

        public StoredConnection GetConnection(string connectionId, bool throwExceptionIfNotFound)
        {
            ConnectionStatus status;
            StoredConnection connection;
            // Only an enabled, responsive connection is returned here; otherwise the status
            // computed by the private lookup selects the exception below.
            if (this.TryGetConnection(connectionId, out status, out connection))
            {
                return connection;
            }
            if (!throwExceptionIfNotFound)
            {
                return null;
            }
            // Report as exceptions
            switch (status.State)
            {
                // Not cached and not in any service's id list.
                case ConnectionState.Undefined:
                        throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException(
                            string.Format(ErrorStrings.ConnectionNotFound, connectionId));
                // Known to a service but not cached, or cached but unable to open sessions.
                case ConnectionState.Disabled:
                    throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.AccessDeniedException(
                            string.Format(ErrorStrings.ConnectionUnavailableOrDisabled, connectionId));
                // Cached but marked unresponsive; the lookup has already started a responsiveness
                // test.
                case ConnectionState.NonResponsive:
                    throw new Exceptions.UnresponsiveConnectionException(connectionId);
                // Enabled cannot reach here, because an Enabled status means the lookup succeeded.
                default:
                        throw new InvalidOperationException(
                            string.Format("The state of the connection {0} was unexpected {1};",
                                connectionId, status.State));
            }
        }

        /// <summary>
        /// Tries to get a connection.
        /// </summary>
        /// <param name="connectionId">The connection identifier.</param>
        /// <param name="connection">The connection. The connection can be <c>null</c> if and only if
        /// the return value is <c>false</c>.</param>
        /// <returns>Whether the connection was successfully retrieved and can be used.</returns>
        public bool TryGetConnection(string connectionId, out StoredConnection connection)
        {
            ConnectionStatus status;
            StoredConnection con;
            if (this.TryGetConnection(connectionId, out status, out con))
            {
                connection = con;
                return true;
            }
            // Unlike the private overload, which hands back the cached connection for Disabled and
            // NonResponsive states, this one returns null whenever the lookup fails.
            connection = null;
            return false;
        }

        /// <summary>
        /// Returns the cached ids missing from existingConnections without removing anything. Keys
        /// are copied under the same lock InvalidateConnection holds, so the snapshot is not taken
        /// midway through an invalidation. Example: cached {a, b, c} and existing {a, c, d} gives
        /// [b]; d is ignored because only cached ids are checked.
        /// </summary>
        public IEnumerable<string> FindRemovedConnections(HashSet<string> existingConnections)
        {
            List<string> oldConnectionIDs = new List<string>();
            lock (connectionHandles)
            {
                oldConnectionIDs.AddRange(connectionHandles.Keys);
            }

            List<string> removedConnectionIDs = new List<string>();

            foreach (string connectionId in oldConnectionIDs)
            {
                if (!existingConnections.Contains(connectionId))
                {                    
                    removedConnectionIDs.Add(connectionId);                
                }
            }
            return removedConnectionIDs;
        }
        /// <summary>
        /// Opens every connection the service reports and caches the ones that can open sessions; a
        /// service that is not an IRepositoryConnectorService is ignored. A failure on one id is
        /// reported and does not stop the loop. An id already cached keeps its stored connection
        /// because AddConnections uses TryAdd. The service's id list is then replaced with all
        /// reported ids, so skipped and failed ids later resolve to Disabled, not Undefined.
        /// </summary>
        public void CreateConnectionsFromService(
            Vault adminVault,
            RemoteHandle<IService> serviceHandle,
            IApplicationContext appContext)
        {
            var repositoryConnectorService = serviceHandle.Value as IRepositoryConnectorService;
            if (repositoryConnectorService == null)
            {
                return;
            }

            IEnumerable<string> connectionIDs = repositoryConnectorService.GetRepositoryConnectionIds(
                new OperationContext
                {
                    TransactionVault = adminVault
                },
                true);

            // Open each connection.
            var availableConnectionsInService = new Dictionary<string, RemoteHandle<IRepositoryConnection>>();
            foreach (string id in connectionIDs)
            {
                try
                {
                    //Clone the Vault API.
                    var vault = adminVault;
                    // Outside unit tests, each connection gets its own Vault object cloned from
                    // the admin vault instead of sharing the admin vault instance.
                    if (UnitTestStatus.NotTesting)
                    {
                        vault = new VaultClass();
                        vault.CloneFrom(adminVault);
                    }

                    IOperationContext operationContext = new OperationContext
                    {
                        TransactionVault = vault
                    };
                    // The created connection is wrapped together with the remote domain the
                    // service handle belongs to.
                    RemoteHandle<IRepositoryConnection> connection =
                        RemoteHandle.Wrap(
                            repositoryConnectorService.CreateRepositoryConnection(
                                    operationContext,
                                    id),
                            serviceHandle.RemoteDomain);

                    // A connection that cannot open sessions is dropped before any tracking,
                    // indexers or handlers are set up for it, yet its id stays in the service's id
                    // list.
                    if (!connection.Value.CanOpenSessions)
                    {
                        continue;
                    }

                    // Check whether the connection has some settings for us to report
                    this.ReportConnectionConfigurationValidity(id, connection);

                    // indexing stuff
                    this.objectTracker.UpdateTrackingState(id, connection);
                    this.contentIndexers.CreateOrUpdateIndexersForConnection(id, connection, appContext);
                    // Handlers are registered only for connections that can open sessions;
                    // InvalidateConnection relies on this when it unregisters only for previous
                    // connections that could.
                    this.RegisterConnectionSpecificEventHandlers(id);

                    // Dictionary.Add throws on a repeated id, which lands in the catch below like
                    // any other failure.
                    availableConnectionsInService.Add(id, connection);
                }
                catch (Exception ex)
                {
                    // Remove entries of hashtables put into effect by the indexer update above.
                    // There's no 100% assurance that they are cleaned up due to the
                    // earlier exception, but if the indexer update succeeded, this won't remove the Handlers.
                    // An id that is already cached keeps its working connection.
                    if (!this.connectionHandles.ContainsKey(id))
                    {
                        // Cleanup removes the entry, unresponsive mark, handlers, tracking and
                        // indexers, so it is skipped for an id already cached to leave its
                        // existing connection in service.
                        CleanConnectionDependencies(id);
                    }

                    // The error is reported for this id alone and the loop goes on with the next
                    // id.
                    host.ApplicationHost.ErrorReporter.ReportError(
                        host.GetConnectionFullNameAndId(id),
                        string.Format(ErrorStrings.NoExtRepConnectionMsg,
                            id,
                            CrossDomainException.Format(ex)));
                }
            }

            // Adding happens after the loop, so no connection from this batch is visible to
            // lookups until every id has been tried.
            this.AddConnections(repositoryConnectorService, availableConnectionsInService, appContext);
            // Replaces the service's whole list. The update delegate builds a new list instead of
            // editing the old one, so readers in TryGetConnection never see a list while it is
            // being changed.
            this.connectionIdsByService.AddOrUpdate(repositoryConnectorService.Guid.ToString(),
                                                    connectionIDs.ToList(),
                                                    (key, oldValue) => connectionIDs.ToList());
        }
        /// <summary>
        /// Replaces (recreate true) or drops (recreate false) one cached connection, then brings
        /// tracking, indexers, handlers, events and the service's id list in line. The whole method
        /// runs under the lock on connectionHandles, so invalidations and FindRemovedConnections do
        /// not interleave. A failure to build the new connection is reported and treated like a
        /// drop, except that ConfigurationUpdated is still raised. Any other exception cleans all
        /// dependencies of the id and is rethrown.
        /// </summary>
        public void InvalidateConnection(
            IOperationContext operationContext,
            IRepositoryConnectorService serviceCbn,
            IApplicationContext applicationContextCbn,
            Guid applicationGuid,
            string connectionId,
            bool recreate)
        {
            lock (this.connectionHandles)
            {
                try
                {
                    StoredConnection storedConnectionNew = null;
                    if (recreate)
                    {
                        // Create and install a new one
                        RemoteDomain remoteDomain = this.domainMap.GetRemoteDomainByApplicationGuid(applicationGuid);
                        try
                        {
                            if (remoteDomain == null)
                            {
                                throw new ArgumentNullException("remoteDomain");
                            }
                            if (serviceCbn == null)
                            {
                                throw new ArgumentNullException("serviceCbn");
                            }
                            if (applicationContextCbn == null)
                            {
                                throw new ArgumentNullException("applicationContextCbn");
                            }
                            // The service handle is wrapped with the same looked-up domain as the
                            // new connection.
                            storedConnectionNew = new StoredConnection(
                                    connectionId,
                                    RemoteHandle.Wrap(serviceCbn.CreateRepositoryConnection(operationContext, connectionId), remoteDomain),
                                    applicationContextCbn,
                                    RemoteHandle.Wrap(serviceCbn, remoteDomain));
                        }
                        catch (Exception ex)
                        {
                            // Re-throwing the exception would send it to the ReloadConnection(), but the caller expects a huge
                            // amount of additional work so we can't exactly do that, especially since it's not entirely probable
                            // someone would need to see this error message immediately (they can individually check).
                            host.ApplicationHost.ErrorReporter.ReportError(
                                host.GetConnectionFullNameAndId(connectionId),
                                string.Format("Reloading repository failed.\n\n{0}", ex.ToString()));
                        }
                    }

                    // Update the necessary tracking structures.
                    StoredConnection storedConnectionPrevious = null;
                    // Read before the update so the previous connection's handlers and
                    // unresponsive mark can be cleared below.
                    bool queueExisted = this.connectionHandles.TryGetValue(connectionId, out storedConnectionPrevious);
                    if (recreate)
                    {
                        if (queueExisted)
                        {
                            // TryUpdate compares against the value just read, so if a writer
                            // outside this lock replaced it meanwhile, nothing is written. When
                            // storedConnectionNew is null, the null stored here is removed further
                            // below.
                            this.connectionHandles.TryUpdate(connectionId, storedConnectionNew, storedConnectionPrevious);
                        }
                        else
                        {
                            this.connectionHandles.TryAdd(connectionId, storedConnectionNew);
                        }
                    }

                    // Handlers were registered only for a previous connection that could open
                    // sessions, so only then are they removed, together with its unresponsive
                    // mark.
                    if (storedConnectionPrevious != null && storedConnectionPrevious.Connection.CanOpenSessions)
                    {
                        UnregisterConnectionSpecificEventHandlers(connectionId);
                        UnresponsiveConnection status;
                        unresponsiveConnections.TryRemove(connectionId, out status);
                    }
                    // The new connection gets handlers only when it can open sessions, matching
                    // CreateConnectionsFromService.
                    if (storedConnectionNew != null && storedConnectionNew.Connection.CanOpenSessions)
                    {
                        RegisterConnectionSpecificEventHandlers(connectionId);
                    }

                    // Remove the existing one if no new one was created.
                    if (storedConnectionNew == null)
                    {
                        // With recreate false, or a failed recreation, the id leaves the cache.
                        // Lookups then report Disabled if a service still lists it, and Undefined
                        // otherwise.
                        this.connectionHandles.TryRemove(connectionId, out _);
                    }

                    // If connection disabled or there was an error creating a new connection, this will stay blank.
                    objectTracker.UpdateTrackingState(connectionId, storedConnectionNew?.ConnectionHandle);

                    // With a null handle this is the same call CleanConnectionDependencies makes
                    // to clear the indexers.
                    contentIndexers.CreateOrUpdateIndexersForConnection(
                            connectionId,
                            storedConnectionNew?.ConnectionHandle,
                            applicationContextCbn);

                    // The event raised depends only on the recreate flag, not on whether the new
                    // connection was actually created.
                    if (recreate)
                    {
                        host.Events.ConnectionConfigurationUpdated(connectionId);
                    }
                    else
                    {
                        host.Events.ConnectionInvalidated(connectionId);
                    }

                    if ((storedConnectionPrevious != null && storedConnectionPrevious.Connection.CanOpenSessions)
                        || (storedConnectionNew != null && storedConnectionNew.Connection.CanOpenSessions))
                    {
                        // Runs on the thread pool, and the method returns without waiting, so the
                        // server notification does not hold the connectionHandles lock. It is
                        // routed through the error reporter under the connection's full name.
                        Task.Run(() => host.ApplicationHost.ErrorReporter.ReportError(
                            host.GetConnectionFullNameAndId(connectionId),
                            () => this.NotifyIndexingOptionsChange(connectionId)));
                    }

                    // Refreshes the service's id list so TryGetConnection can still tell Disabled
                    // from Undefined after this change; skipped when no service was given.
                    if (serviceCbn != null)
                    {
                        IEnumerable<string> connectionIDs =
                            serviceCbn.GetRepositoryConnectionIds(operationContext, false);
                        this.connectionIdsByService.AddOrUpdate(serviceCbn.Guid.ToString(),
                                                                connectionIDs.ToList(),
                                                                (key, oldValue) => connectionIDs.ToList());
                    }
                }
                catch (Exception)
                {
                    // On an unexpected failure, every trace of the id is removed before the
                    // exception propagates, leaving it uncached.
                    CleanConnectionDependencies(connectionId);
                    throw;
                }
            }
        }
        /// <summary>
        /// Derives the status in four steps. Not cached gives Disabled when some service still
        /// lists the id, and Undefined otherwise. Cached but unable to open sessions gives
        /// Disabled. Marked unresponsive gives NonResponsive with the stored reason and starts a
        /// throttled test. Anything else is Enabled. The connection is null only in the first case,
        /// and true is returned only for Enabled.
        /// </summary>
        private bool TryGetConnection(string connectionId, out ConnectionStatus status, out StoredConnection connection)
        {
            StoredConnection conn;
            if (!this.connectionHandles.TryGetValue(connectionId, out conn))
            {
                // Check if the connection was available in some other service.
                bool availableInService = false;
                // Scans every service without stopping at the first match; the result depends only
                // on whether any list contains the id.
                foreach (var connectionIDsFromService in connectionIdsByService)
                {
                    bool foundInThis =
                        connectionIDsFromService.Value.Where(cId => cId == connectionId).Any();
                    if (foundInThis)
                    {
                        availableInService = true;
                    }
                }
                if (availableInService)
                {
                    // This is no longer configured for this repository but is still defined.
                    status = ConnectionStatus.CreateDisabled(connectionId, ConnectionState.Disabled);
                }
                else
                {
                    // We just don't know of this connection at all.
                    status = ConnectionStatus.CreateDisabled(connectionId, ConnectionState.Undefined);
                }
                connection = null;
                return false;
            }

            // Make sure the connection can still open sessions.
            if (!conn.Connection.CanOpenSessions)
            {
                status = ConnectionStatus.CreateDisabled(connectionId, ConnectionState.Disabled);
                connection = conn;
                return false;
            }

            UnresponsiveConnection unresponsiveStatus;
            // The lookup itself triggers the background test, which is one way a marked connection
            // gets cleared; the period check in TestConnectionReponsivenessAsync limits how often
            // that happens.
            if (unresponsiveConnections.TryGetValue(connectionId, out unresponsiveStatus))
            {
                // Test liveness.
                this.TestConnectionReponsivenessAsync(conn, unresponsiveStatus.UnresponsiveAt);
                status = ConnectionStatus.CreateDisabledWithReason(
                    connectionId,
                    ConnectionState.NonResponsive,
                    unresponsiveStatus.Reason);
                connection = conn;
                return false;
            }

            status = ConnectionStatus.CreateEnabled(connectionId);
            connection = conn;
            return true;
        }

        /// <summary>
        /// Stores each opened connection under its id. TryAdd leaves an existing entry untouched,
        /// so an id already cached keeps its earlier StoredConnection. The service is wrapped
        /// separately for each connection, using that connection's remote domain.
        /// </summary>
        private void AddConnections(
            IRepositoryConnectorService repositoryConnectorService,
            IEnumerable<KeyValuePair<string, RemoteHandle<IRepositoryConnection>>> availableConnectionsInService,
            IApplicationContext appContext)
        {

            foreach (var connection in availableConnectionsInService)
            {
                this.connectionHandles.TryAdd(
                    connection.Key,
                    new StoredConnection(
                        connection.Key,
                        connection.Value,
                        appContext,
                        RemoteHandle.Wrap(repositoryConnectorService, connection.Value.RemoteDomain)
                        ));
            }
        }

        /// <summary>
        /// Removes every trace of an id: the cache entry and unresponsive mark, the two
        /// per-connection event handlers, object tracking and indexers. Each step runs whether or
        /// not the id was cached.
        /// </summary>
        private void CleanConnectionDependencies(string connectionId)
        {
            // Remove the entry from both collections in the unlikely case it was already added.
            StoredConnection con = null;
            this.TryRemove(connectionId, out con);
            this.UnregisterConnectionSpecificEventHandlers(connectionId);

            // Can't hurt even if OK, but will ensure cleanup if something goes wrong.
            objectTracker.UpdateTrackingState(connectionId, null);

            // Also ensure indexer cleanup.
            contentIndexers.CreateOrUpdateIndexersForConnection(connectionId, null, null);
        }

        /// <summary>
        /// Tests the aliveness of the connection and updates the UnresponsiveConnections list
        /// but won't wait for a result.
        ///
        /// This method returns without a guarantee of there being a running test by the time the method returns.
        /// </summary>
        /// <param name="connection">The connection.</param>
        private void TestConnectionAlivenessAsync(StoredConnection connection)
        {
            UnresponsiveConnection unresponsive;
            // A connection already marked unresponsive is throttled by its recorded failure time.
            if (this.unresponsiveConnections.TryGetValue(connection.Id, out unresponsive))
            {
                // The connection is already known to be unresponsive.
                this.TestConnectionReponsivenessAsync(connection, unresponsive.UnresponsiveAt);
                return;
            }

            // default(DateTime) lies far in the past, so adding the period still gives a time
            // before now and the test is never skipped as recent.
            this.TestConnectionReponsivenessAsync(connection, default(DateTime));
        }

        /// <summary>
        /// Starts a background ping unless checks are disabled for the connection or one ran within
        /// the configured period; the caller never waits. lastTimeoutTestAt is the last recorded
        /// unresponsive time, so the period counts from the last recorded failure.
        /// </summary>
        private void TestConnectionReponsivenessAsync(StoredConnection connection, DateTime lastTimeoutTestAt)
        {
            if(!connection.ResponsivenessCheck.Enabled)
            {
                return;
            }

            // The connection was tested recently enough.
            if (this.HasTestedResponsivenessRecently(connection, lastTimeoutTestAt, DateTime.UtcNow))
            {
                // Example: with PeriodInSeconds 60, a failure recorded 30 seconds ago returns
                // here, while one recorded 61 seconds ago lets the test go ahead.
                return;
            }

            // Started with the cache's stop token, so a test not yet started when the host stops
            // is cancelled. The continuation then sees a cancelled, not faulted, task and reports
            // nothing.
            Task.Run(() =>
            {
                // Somebody else may already be testing responsiveness.
                object lockObj = this.responsivenessTestInProgress.GetOrAdd(connection.Id, new object());
                // TryEnter does not wait: if another test for this id holds the lock, this one
                // simply ends, so concurrent triggers collapse into a single ping.
                if (!Monitor.TryEnter(lockObj))
                {
                    return;
                }

                try
                {
                    DateTime testStartedAt = DateTime.UtcNow;

                    // Avoid running another test if the connection was tested recently.
                    UnresponsiveConnection latestUnresponsiveStatus;
                    // Checked again inside the lock, because a test that just finished may have
                    // recorded a fresh failure after this task was queued.
                    if(this.unresponsiveConnections.TryGetValue(connection.Id, out latestUnresponsiveStatus)
                        && this.HasTestedResponsivenessRecently(connection, latestUnresponsiveStatus.UnresponsiveAt, testStartedAt))
                    {
                        return;
                    }

                    // This should throw an exception if the connection fails.
                    this.host.PingNoUserInteraction(CallContext.Background, connection);
                    
                    // The time is measured around the ping even when it succeeds, so a slow but
                    // successful ping still counts as a failure.
                    DateTime testEndedAt = DateTime.UtcNow;

                    // Either regain responsiveness or register a more recent unresponsiveness.
                    if (!(testStartedAt.AddSeconds(connection.ResponsivenessCheck.TimeoutInSeconds) > testEndedAt))
                    {
                        // Example: with TimeoutInSeconds 30, a ping that starts at second 0 and
                        // returns at second 30 or later fails, since start plus 30 is not later
                        // than the end; a return at second 29 passes. The null error selects the
                        // timeout message.
                        ResponsivenessCheckFailed(connection, testEndedAt, null);
                    }
                    else
                    {
                        // On success the mark is cleared and the server is told that indexing
                        // options changed, whether or not the connection had been marked.
                        this.unresponsiveConnections.TryRemove(connection.Id, out latestUnresponsiveStatus);
                        this.NotifyIndexingOptionsChange(connection.Id);
                    }
                }
                catch (Exception err)
                {
                    // Any exception from the ping counts as unresponsiveness, and the exception
                    // supplies the message and the report.
                    ResponsivenessCheckFailed(connection, DateTime.UtcNow, err);
                }
                finally
                {
                    // Released in finally, including on the early return above, so later tests for
                    // the id can take the lock.
                    Monitor.Exit(lockObj);
                }
            }, this.stop.Token).ContinueWith(
                task =>
                {
                    // Only exceptions that escape the try, such as one thrown while handling a
                    // failure in the catch, fault the task and are reported here.
                    if (task.IsFaulted)
                    {
                        this.host.ApplicationHost.ErrorReporter.ReportError(
                            connection.GetConnectionFullNameAndId(),
                            task.Exception);
                    }
                });
        }

        /// <summary>
        /// Records a failure at the current UTC time, using the error's message or, when errCbn is
        /// null, the timeout message. The server is notified only when the connection newly became
        /// unresponsive. The failure is reported only when the record was new or moved later and
        /// ReportErrors is set.
        /// </summary>
        private void ResponsivenessCheckFailed(StoredConnection connection, DateTime failedAt, Exception errCbn)
        {
            string errorMessage = errCbn != null ? errCbn.Message : string.Format(ErrorStrings.ResponsivenessCheckTimedOut, connection.Id);

            UnresponsiveConnectionStatusUpdate status =
                this.UpdateUnresponsiveConnectionStatus(
                            connection.Id,
                            new UnresponsiveConnection(DateTime.UtcNow, errorMessage));
            // Notify only when the status actually changes for indexing options
            if (status == UnresponsiveConnectionStatusUpdate.New)
            {
                this.NotifyIndexingOptionsChange(connection.Id);
            }

            // Now, log if necessary.
            if (status != UnresponsiveConnectionStatusUpdate.None
                && connection.ResponsivenessCheck.ReportErrors)
            {
                // Timeouts are reported as warnings keyed by the bare id, and ping errors as
                // errors keyed by the full name.
                if (errCbn == null)
                {
                    string message = string.Format(ErrorStrings.ResponsivenessCheckTimedOut, connection.Id);
                    this.host.ApplicationHost.ErrorReporter.ReportWarning(connection.Id, message);
                }
                else
                {
                    this.host.ApplicationHost.ErrorReporter.ReportError(
                        connection.GetConnectionFullNameAndId(), errCbn);
                }
            }
        }

        /// <summary>
        /// Merges a new failure into unresponsiveConnections, keeping the later timestamp. Returns
        /// New when no entry existed, Updated when an entry existed and the result carries the new
        /// time, and None when the stored time was later. Example: stored at t=100 and new at t=105
        /// gives Updated; new at t=95 keeps t=100 and gives None.
        /// </summary>
        private UnresponsiveConnectionStatusUpdate UpdateUnresponsiveConnectionStatus(string connectionId, UnresponsiveConnection updatedStatus)
        {
            bool valueExisted = false;
            UnresponsiveConnection resultingStatus =
                this.unresponsiveConnections.AddOrUpdate(connectionId,
                        updatedStatus,
                        (id, previous) =>
                        {
                            // AddOrUpdate may call this delegate more than once under contention;
                            // the flag only records that an existing entry was seen.
                            valueExisted = true;
                            if (updatedStatus.UnresponsiveAt > previous.UnresponsiveAt)
                            {
                                return updatedStatus;
                            }
                            else
                            {
                                return previous;
                            }
                        });
            // Times are compared, not objects, so a stored time equal to the new one counts as
            // Updated.
            if(resultingStatus.UnresponsiveAt != updatedStatus.UnresponsiveAt)
            {
                return UnresponsiveConnectionStatusUpdate.None;
            }
            else
            {
                if (valueExisted)
                {
                    return UnresponsiveConnectionStatusUpdate.Updated;
                }
                else
                {
                    return UnresponsiveConnectionStatusUpdate.New;
                }
            }
        }
        /// <summary>
        /// Notify server of an indexing options change
        /// </summary>
        private void NotifyIndexingOptionsChange(string connectionId)
        {
            // Called when a connection newly becomes unresponsive, passes a ping, or is
            // invalidated while it or its replacement can open sessions.
            host.ServerVaultDataAccess.NotifyIndexingOptionsChange(CallContext.Background.CallInformation, connectionId);
        }

        /// <summary>
        /// Clears the unresponsive mark before removing the cache entry, so an id added again later
        /// starts unmarked.
        /// </summary>
        private bool TryRemove(string connectionId, out StoredConnection connection)
        {
            // Just in case there's an unresponsive entry.
            UnresponsiveConnection status;
            this.unresponsiveConnections.TryRemove(connectionId, out status);

            return this.connectionHandles.TryRemove(connectionId, out connection);
        }

        /// <summary>
        /// Paired with the unregister method below: both look up the id's ConnectionEvents from the
        /// host and touch the same two handlers.
        /// </summary>
        private void RegisterConnectionSpecificEventHandlers(string connectionId)
        {
            ConnectionEvents events = this.host.ConnectionEvents(connectionId);
            events.ObjectsChanged += this.HandleObjectsChanged;
            events.OperationFailed += this.HandleOperationFailed;
        }

        private void UnregisterConnectionSpecificEventHandlers(string connectionId)
        {
            ConnectionEvents events = this.host.ConnectionEvents(connectionId);
            events.OperationFailed -= this.HandleOperationFailed;
            events.ObjectsChanged -= this.HandleObjectsChanged;
        }

        /// <summary>
        /// Only RemovedObjects is read, and their original object versions are sent to the server
        /// for removal.
        /// </summary>
        private void HandleObjectsChanged(object source, ObjectEventArgs args)
        {
            // An event from the local repository connector.
            this.host.ServerVaultDataAccess.RemoveObjects(
                CallContext.Background.CallInformation,
                args.RemovedObjects.Select(ro => ro.OriginalObjVer));
        }

        /// <summary>
        /// Only failures that look transient trigger a test, and only for an id still cached; a
        /// connection already marked goes through the period throttle.
        /// </summary>
        private void HandleOperationFailed(object source, ConnectionOperationFailedEventArgs args)
        {
            StoredConnection connection;
            if (args.MaybeTimeout && this.connectionHandles.TryGetValue(args.ConnectionId, out connection))
            {
                this.TestConnectionAlivenessAsync(connection);
            }
        }

        /// <summary>
        /// Any status change clears the mark whatever args.Reason is, including TimedOut, so
        /// lookups treat the connection as responsive until a new failure is recorded.
        /// </summary>
        private void HandleConnectionStatusChanged(object source, ConnectionStatusEventArgs args)
        {
            // Remove the unresponsive status when configuration or general status updates.
            UnresponsiveConnection value;
            this.unresponsiveConnections.TryRemove(args.ConnectionId, out value);
        }

        /// <summary>
        /// Warns only when the background-user check returns false while at least one automatic
        /// association method is enabled; a connection with all methods disabled gets no warning.
        /// </summary>
        private void ReportConnectionConfigurationValidity(
            string connectionId,
            RemoteHandle<IRepositoryConnection> connection)
        {
            // Check if user association options are properly filled.
            var declaration = connection.Value.Declaration;
            var bkgUserIsAccessible = AuthenticationHelper.IsBackgroundUserAccessible(
                connectionId,
                connection,
                this.host.ServerVaultDataAccess);
            if (bkgUserIsAccessible == false)
            {
                if (declaration.AssociationOptions.AssociationMethods.Any(method => method.Enabled))
                {
                    host.ApplicationHost.ErrorReporter.ReportWarning(
                        declaration.DisplayName,
                        "Using automatic user association methods requires the indexer user to be authenticated. Either authenticate the indexer user or disable the association methods for this connection.");
                }
            }
        }

        /// <summary>
        /// True when lastTimeoutTestAt plus PeriodInSeconds is at or after the current UTC time.
        /// Example: with a period of 60, a last time 50 seconds ago is recent and 70 seconds ago is
        /// not.
        /// </summary>
        private bool HasTestedResponsivenessRecently(StoredConnection connection, DateTime lastTimeoutTestAt, DateTime testStartedAt)
        {
             return lastTimeoutTestAt.AddSeconds(connection.ResponsivenessCheck.PeriodInSeconds) >= DateTime.UtcNow;
        }

        /// <summary>
        /// Immutable record of when a connection was found unresponsive, in UTC as written by
        /// ResponsivenessCheckFailed, and the message that becomes the NonResponsive reason.
        /// </summary>
        private class UnresponsiveConnection
        {
            public DateTime UnresponsiveAt { get; private set; }
            public string Reason { get; private set; }
            public UnresponsiveConnection(DateTime unresponsiveAt, string reason)
            {
                this.UnresponsiveAt = unresponsiveAt;
                this.Reason = reason;
            }
        }

        /// <summary>
        /// Outcome of UpdateUnresponsiveConnectionStatus, which decides whether to notify the
        /// server (New only) and whether to report (New or Updated).
        /// </summary>
        private enum UnresponsiveConnectionStatusUpdate
        {
            None = 0,
            New = 1,
            Updated = 2
        }
    }
}
