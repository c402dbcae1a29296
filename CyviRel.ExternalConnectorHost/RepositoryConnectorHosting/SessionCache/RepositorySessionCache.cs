using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.SessionCache
{
    /// <summary>
    /// Caches repository sessions to be reused for requests later on.
    /// </summary>
    public class RepositorySessionCache
    {
        
        public RepositoryConnectorHost Host { get; }

        /// <summary>
        /// One session store per effective user; entries are created lazily and can be removed or
        /// restored as a whole.
        /// </summary>
        private readonly ConcurrentDictionary<EffectiveUser, RepositorySessionsOfUser> repositorySessionsByUser = new ConcurrentDictionary<EffectiveUser, RepositorySessionsOfUser>();

        internal RepositorySessionCache(RepositoryConnectorHost host)
        {
            Host = host;
            // Subscribes for the host's lifetime so configuration changes and invalidations drop
            // stale sessions.
            Host.Events.ConnectionStatusChanged += HandleConnectionStatusUpdate;
        }
        /// <summary>
        /// Uses <see cref="AuthenticationHelper.ForUser"/> to create a new session, or retrieve an existing one from the cache.
        /// </summary>
        /// <param name="explicitLogin">Is the login explicitly from the set repository authentication dialog, meaning that no stream authentication will be tried first.</param>
        /// <param name="denyUserInteraction">Is user interaction is denied due to a previous-round authentication failure.</param>
        /// <returns>If no exception is thrown, the returned session will be non-null, i.e., the authentication must always be successful.</returns>
        public CacheableSession GetSession(
            EffectiveUser user, 
            CallContext ctx, 
            ConnectionContext connection, 
            ExtensionAuthenticationResponse earData,
            bool forceDataAuthentication,
            bool forceAnonymousAuthentication,
            ExplicitLogin explicitLogin,
            DenyUserInteraction denyUserInteraction)
            => GetSessionsOfUser(user).GetSession(
                user,
                ctx,
                connection,
                earData,
                forceDataAuthentication,
                forceAnonymousAuthentication,
                explicitLogin,
                denyUserInteraction
            );

        /// <summary>
        /// A session that is rejected here, because of a stale generation, a full cache or an
        /// unknown connection, is disposed rather than kept.
        /// </summary>
        public void ReturnSessionToCache(EffectiveUser user, string connectionId, CacheableSession session)
            => GetSessionsOfUser(user).AddSessionToCache(connectionId, session);

        internal bool TryRemoveSessionsOfUser(EffectiveUser user, out RepositorySessionsOfUser sessionsOfUser)
            => repositorySessionsByUser.TryRemove(user, out sessionsOfUser);

        /// <summary>
        /// TryAdd fails if a store for the user was created meanwhile, so a restore never
        /// overwrites a newer store.
        /// </summary>
        internal bool TryRestoreSessionsOfUser(EffectiveUser user, RepositorySessionsOfUser sessionsOfUser)
            => repositorySessionsByUser.TryAdd(user, sessionsOfUser);

        /// <summary>
        /// Returns true, if this session cache contains a session for the connector ID specified. Used for connection validation. Throws invalid credentials errors.
        /// </summary>
        public bool HasSessionContext(CallContext ctx, string connectionId)
        {
            StoredConnection connection = null;
            EffectiveUser user = null;
            try
            {
                // An unknown connection counts as having no session rather than throwing.
                connection = Host.GetConnection(connectionId, throwIfNotFound: false);
                if (connection == null)
                    return false; // Not sure if there's a better way of saying: No, you don't have config parameters.

                bool serviceAccountInUse;
                // The effective user can differ from the caller, for example when a service
                // account is in use, so the lookup is keyed on the resolved user.
                user = AuthenticationHelper.ResolveEffectiveUser(ctx, connectionId, connection.ConnectionHandle, out serviceAccountInUse);
                RepositorySessionsOfUser sessions = null;
                if (repositorySessionsByUser.TryGetValue(user, out sessions))
                {
                    return sessions.GetSessionCount(connectionId) > 0;
                }
                else
                    return false;
            }
            catch (ConnectorException ex)
            {
                // Credentials are dropped only when the error allows it, and the exception is
                // always rethrown; connection may be null if GetConnection itself threw.
                if (AuthenticationHelper.CanRemoveInvalidCredentials(user, ex))
                {
                    AuthenticationHelper.RemoveInvalidCredentials(ctx, user, connectionId, connection?.ConnectionHandle, Host);
                }
                throw;
            }
        }

        private void InvalidateCachedSessions(string connectionId)
        {
            // Walks every user's store, because one connection change affects all users' sessions
            // for that connection.
            foreach (var kvp in repositorySessionsByUser)
            {
                kvp.Value.InvalidateCachedSessions(connectionId);
            }
        }

        #region Session management
        private RepositorySessionsOfUser GetSessionsOfUser(EffectiveUser user)
            => repositorySessionsByUser.GetOrAdd(user, identity => new RepositorySessionsOfUser(identity, Host));
        #endregion

        #region Events
        private void HandleConnectionStatusUpdate(object source, ConnectionStatusEventArgs args)
        {
            // Any status change other than these two throws, so a new reason must be handled here
            // explicitly.
            if (args.Reason == ConnectionStatusEventArgs.StatusChange.ConfigurationUpdated || args.Reason == ConnectionStatusEventArgs.StatusChange.Invalidated)
                InvalidateCachedSessions(args.ConnectionId);
            else
                throw new NotImplementedException($"Reason: {args.Reason}");
        }
        #endregion
    }
}
