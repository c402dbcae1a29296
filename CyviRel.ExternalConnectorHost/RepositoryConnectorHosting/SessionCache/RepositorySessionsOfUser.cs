using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.Common;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.SessionCache
{
    /// <summary>
    /// Holds the cached sessions of one effective user, grouped by connection ID.
    /// </summary>
    public class RepositorySessionsOfUser
    {
        public class SessionCache
        {
            /// <summary>
            /// Starts at 0 and increases by one on each invalidation; sessions tagged with an older
            /// value are not taken back.
            /// </summary>
            public int Generation { get; private set; } = 0;
            public ConcurrentBag<CacheableSession> Sessions { get; } = new ConcurrentBag<CacheableSession>();
            public SessionCache(int generation)
            {
                Generation = generation;
            }
        }
        #region Fields
        /// <summary>
        /// Cap on idle sessions kept per connection; any session beyond it is disposed when
        /// returned.
        /// </summary>
        const int MaxCachedInstancesPerConnection = 10;

        EffectiveUser User { get; }
        private RepositoryConnectorHost host;

        private ConcurrentDictionary<string, SessionCache> sessionCaches = new ConcurrentDictionary<string, SessionCache>();
        #endregion

        #region Construction 
        public RepositorySessionsOfUser(EffectiveUser user, RepositoryConnectorHost host)
        {
            this.User = user;
            this.host = host;
        }
        #endregion

        #region Session cache

        /// <summary>
        /// Uses <see cref="AuthenticationHelper.ForUser"/> to create a new session, or retrieve an existing one from the cache.
        /// </summary>
        /// <param name="explicitLogin">Is the login explicitly from the set repository authentication dialog, meaning that no stream authentication will be tried first.</param>
        /// <param name="denyUserInteraction">Is user interaction is denied due to a previous-round authentication failure.</param>
        /// <returns>If no exception is thrown, the returned session will be non-null, i.e., the authentication must always be successful.</returns>
        /// <exception cref="InvalidOperationException">Looks like an authentication failure case was not handled correctly.</exception>
        public CacheableSession GetSession(
            EffectiveUser effectiveUser,
            CallContext ctx,
            ConnectionContext connection,
            ExtensionAuthenticationResponse earData,
            bool forceDataAuthentication,
            bool forceAnonymousAuthentication,
            ExplicitLogin explicitLogin,
            DenyUserInteraction denyUserInteraction)
        {
            // Also checks that the caller is this store's user before any session is handed out.
            var sessionCache = GetSessionCacheForConnection(effectiveUser, ctx, connection.Id);
            CacheableSession session;
            // A cached session is reused as is; user lookup, credential update and association
            // below run only for newly opened sessions.
            if (!sessionCache.Sessions.TryTake(out session))
            {
                var sessionResult = AuthenticationHelper.ForUser(
                    effectiveUser,
                    ctx,
                    connection.Id,
                    earData,
                    forceDataAuthentication,
                    forceAnonymousAuthentication,
                    explicitLogin,
                    denyUserInteraction,
                    connection.Handle,
                    host,
                    userConfiguration => connection.GetConnection().Open(userConfiguration));

                // A null result with no exception is turned into an error naming the mode that was
                // tried, so callers never get a null session.
                if (sessionResult.Result == null && forceAnonymousAuthentication)
                    throw new InvalidOperationException(ErrorStrings.UnableToConnectAsAnonymous);
                else if (sessionResult.Result == null && forceDataAuthentication)
                    throw new InvalidOperationException(ErrorStrings.UnableToConnectWithAuthenticationDetails);
                else if (sessionResult.Result == null)
                    throw new InvalidOperationException(ErrorStrings.FailedToCreateSession);

                var handle = RemoteHandle.Wrap(sessionResult.Result, connection.Handle.RemoteDomain);

                try
                {
                    var userData = new HostUserDataRequest().SetUserInfo(RequestPartUsage.Required).SetGroupMemberships(RequestPartUsage.Required);
                    // Requires both user info and group memberships, because the associations below
                    // need the user name, ID and groups.
                    var user = handle.Value.GetCurrentUserData(userData);
                    var userName = user.UserInfo.UserName;

                    // Special users such as service accounts do not get per-user authentication data
                    // stored.
                    if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None && sessionResult.UpdateAuthenticationDataToCache)
                    {
                        ctx.AddOrUpdateExtensionAuthentication(
                            effectiveUser.UserId,
                            effectiveUser.UserType,
                            connection.Id,
                            userName,
                            sessionResult.UpdatedResponse);
                    }

                    // Tagged with the generation read at creation; if the cache is invalidated
                    // meanwhile, this session is disposed when returned.
                    session = new CacheableSession(sessionCache.Generation, handle);

                    using (var declarationHandle = new RemoteHandle<RepositoryConnectorDeclaration>(connection.GetConnection().Declaration, connection.Handle.RemoteDomain)) // Avoid MarshalByRef checks
                    {
                        // Connect and add the associations. We may need to add associations always, whether or not we created a new session now.
                        // login-user only modes (or replicated groups with user missin) result into only the active user getting added. No group replication.
                        // login-group only modes result into groups getting added (if the groups cannot be replicated and the user doesn't exist), but there's no association between the login users and the repository subjects.
                        // Full-replication modes result in users and groups replicated from repository users and groups. There's a hard association between the two.

                        if (declarationHandle.Value.AssociationOptions.LoginUserAssociation &&
                            declarationHandle.Value.AuthenticationMode == ExtensionAuthenticationMode.Integrated &&
                            effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None)
                        {
                            var reposSubject = new RepositoryAclSubject
                            {
                                RepositoryDisplayName = declarationHandle.Value.DisplayName,
                                RepositoryName = connection.Id,
                                RepositorySubjectId = user.Identity.Id,
                                RepositorySubjectName = user.UserInfo.UserName,
                                RepositorySubjectType = AccessControlEntrySubjectType.User
                            };

                            // True when a service account authentication is stored for this
                            // connection; group replication depends on it.
                            var serviceAccountAuthenticationSet = host.ServerVaultDataAccess.IsExtensionAuthenticationSet(CallContext.Background.CallInformation, ExtensionAuthenticationSpecialUserType.ServiceAccount, connection.Id);

                            var associationOption = declarationHandle.Value.AssociationOptions.LoginGroupAssociation;
                            bool doUserReplication = (handle.Value is IUserDataSource && declarationHandle.Value.AssociationOptions.GroupReplication) && serviceAccountAuthenticationSet;
                            // Groups are linked when selected groups are configured, or when no
                            // login-group association is set and user replication is off.
                            bool associateGroups =
                                associationOption == LoginGroupAssociation.SelectedGroups ||
                                associationOption == LoginGroupAssociation.None && (!doUserReplication);

                            // Null instead of an empty list when groups are not associated or the user
                            // has no memberships.
                            var logInGroups = user.Memberships != null && associateGroups ? user.Memberships.UserGroups.Select
                            (ug => new RepositoryAclSubject
                            {
                                RepositoryDisplayName = declarationHandle.Value.DisplayName,
                                RepositoryName = connection.Id,
                                RepositorySubjectId = ug.Identity.Id,
                                RepositorySubjectName = ug.Name,
                                RepositorySubjectType = AccessControlEntrySubjectType.UserGroup
                            })
                                .ToList() : null;

                            host.ServerVaultDataAccess.AssociateUser(ctx.CallInformation, connection.Id, reposSubject, logInGroups);
                        }
                    }
                }
                catch
                {
                    // A new session whose user data, authentication data or associations fail is
                    // released instead of leaked.
                    handle.Dispose();
                    throw;
                }
            }
            return session;
        }

        /// <summary>
        /// Throws if another user's identity is used, whether the special user type differs or, for
        /// ordinary users, the user ID differs.
        /// </summary>
        public SessionCache GetSessionCacheForConnection(
            EffectiveUser effectiveUser,
            CallContext ctx, // For authenticating without explicit authentication data..
            string connectionId
        )
        {
            if (effectiveUser.UserType != User.UserType
                || (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None && effectiveUser.UserId != User.UserId))
                throw new InvalidOperationException("Cannot take repository session from the cache of another user.");
            // Creates an empty generation-0 cache on first use of a connection.
            return sessionCaches.GetOrAdd(connectionId, new SessionCache(0));
        }

        public void AddSessionToCache(string connectionId, CacheableSession session)
        {
            StoredConnection connection = null;
            // Sessions for a connection the host no longer knows are disposed instead of cached.
            if (host.TryGetConnection(connectionId, out connection))
            {
                var sessionCache = sessionCaches.GetOrAdd(connectionId, new SessionCache(0));
                // Count and Add are not atomic, so concurrent returns can briefly push the cache
                // slightly over the cap.
                if (sessionCache.Generation == session.Generation && sessionCache.Sessions.Count < MaxCachedInstancesPerConnection)
                {
                    sessionCache.Sessions.Add(session);
                    // Cleared so the dispose call below skips the session that was cached.
                    session = null;
                }
            }
            (session?.Session as IDisposable)?.Dispose();
        }

        public int GetSessionCount(string connectionId)
        {
            SessionCache cache = null;
            if (sessionCaches.TryGetValue(connectionId, out cache))
            {
                return cache.Sessions.Count;
            }
            else
                return 0;
        }

        /// <summary>
        /// Swaps in an empty cache with the next generation, then disposes what was in the old one.
        /// For example, generation 2 becomes 3, and a session still tagged 2 is disposed when
        /// returned.
        /// </summary>
        public void InvalidateCachedSessions(string connectionId)
        {
            // Serializes invalidations of this user; the TryUpdate below can still fail if a
            // concurrent GetOrAdd replaced the entry.
            lock (sessionCaches)
            {
                SessionCache oldCache = null;
                if (sessionCaches.TryGetValue(connectionId, out oldCache))
                {
                    SessionCache newCache = new SessionCache(oldCache.Generation + 1);
                    if (!sessionCaches.TryUpdate(connectionId, newCache, oldCache))
                        throw new ApplicationException($"Session cache update failed for connection {connectionId}.");

                    CacheableSession session = null;
                    while (oldCache.Sessions.TryTake(out session))
                    {
                        (session.Session as IDisposable)?.Dispose();
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Provides information of sessions in cache.
    /// </summary>
    public class SessionCacheProbe
    {
        /// <summary>
        /// Read-only view over a session cache that only answers whether a session exists.
        /// </summary>
        private RepositorySessionCache sessionCache = null;

        internal SessionCacheProbe(RepositorySessionCache cacheToProbe)
        {
            sessionCache = cacheToProbe;
        }

        /// <summary>
        /// Whether this instance has a session tied to the given connector ID.
        /// </summary>
        public bool HasSessionForUser(CallContext ctx, string connectionId)
            => sessionCache.HasSessionContext(ctx, connectionId);
    }
}
