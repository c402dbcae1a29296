using CyviRel.Common.Types;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Runs connector calls that need a user's authentication, with the authentication data the
    /// server keeps for the user.
    /// </summary>
    public static class AuthenticationHelper
    {
        /// <summary>
        /// What to do when the background user cannot be authenticated.
        /// </summary>
        public enum OnError
        {
            Throw,
            ReturnDefault
        }

        /// <summary>
        /// Runs the code with the user configuration of the given user.
        /// </summary>
        public static AuthenticationHelperResult<T> ForUser<T>(
            EffectiveUser effectiveUser,
            CallContext ctx,
            string connectionId,
            ExtensionAuthenticationResponse earData,
            bool forceDataAuthentication,
            bool forceAnonymousAuthentication,
            ExplicitLogin explicitLogin,
            DenyUserInteraction denyUserInteraction,
            RemoteHandle<IRepositoryConnection> connectionHandle,
            RepositoryConnectorHost host,
            Func<UserConfiguration, T> codeDelegate)
        {
            throw new NotImplementedException("Authentication of repository users: issue 10.");
        }

        /// <summary>
        /// Runs the code with the user configuration of the background (indexer) user.
        /// </summary>
        public static AuthenticationHelperResult<T> ForBackgroundUser<T>(
            string connectionId,
            RemoteHandle<IRepositoryConnection> connectionHandle,
            RepositoryConnectorHost host,
            OnError onError,
            Func<UserConfiguration, T> codeDelegate)
        {
            throw new NotImplementedException("Authentication of the background user: issue 10.");
        }

        /// <summary>
        /// Gets whether the background (indexer) user can be authenticated to the connection.
        /// </summary>
        public static bool IsBackgroundUserAccessible(string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle, IServerVaultDataAccess serverVaultDataAccess)
        {
            throw new NotImplementedException("Authentication of the background user: issue 10.");
        }

        /// <summary>
        /// Gets the user that the call runs as at the connection.
        /// </summary>
        public static EffectiveUser ResolveEffectiveUser(CallContext ctx, string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle, out bool serviceAccountInUse)
        {
            throw new NotImplementedException("Effective users of repository calls: issue 10.");
        }

        /// <summary>
        /// Gets whether the error tells that the user's stored credentials are invalid, so that
        /// they can be removed.
        /// </summary>
        public static bool CanRemoveInvalidCredentials(EffectiveUser user, ConnectorException ex)
        {
            return user != null && ex.AreCredentialsInvalid();
        }

        /// <summary>
        /// Removes the user's stored credentials for the connection.
        /// </summary>
        public static void RemoveInvalidCredentials(CallContext ctx, EffectiveUser user, string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle, RepositoryConnectorHost host)
        {
            throw new NotImplementedException("Removing invalid credentials: issue 10.");
        }

        /// <summary>
        /// Gets the names of the authentication providers that a connector offers.
        /// </summary>
        public static List<string> ConvertPluginInfos(AuthenticationInfoCollection plugins)
        {
            return plugins?.Select(p => p.AuthenticationProvider).ToList() ?? new List<string>();
        }
    }
}
