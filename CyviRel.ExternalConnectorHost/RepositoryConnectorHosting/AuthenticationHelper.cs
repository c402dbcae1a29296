using CyviRel.Common.Types;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionAuthenticationSpecialUserType = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;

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
            // What the connector refreshes goes to the server through this store, as the user's data.
            var store = new RepositoryConnectorAuthenticationRefreshCallback(connectionId, host.ServerVaultDataAccess, effectiveUser);
            AuthenticationData data = null;
            if (!forceAnonymousAuthentication)
            {
                // Data given with the call comes first, else the data the server keeps for the user.
                data = earData != null
                    ? RepositoryConnectorAuthenticationRefreshCallback.ToAuthenticationData(earData)
                    : store.RetrieveAuthenticationData(null);
            }
            if (data == null && forceDataAuthentication)
            {
                return new AuthenticationHelperResult<T>(default(T), false, null);
            }
            T result = codeDelegate(new UserConfiguration { AuthenticationData = data, AuthenticationDataStore = store });

            // Data given with the call is to be stored once it worked, unless the connector stored its refreshed data.
            return new AuthenticationHelperResult<T>(result, data != null && earData != null && !store.AuthenticationDataUpdated, earData);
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
            CallContext ctx = CallContext.Background;
            EffectiveUser user = ResolveEffectiveUser(ctx, connectionId, connectionHandle, out bool serviceAccountInUse);
            try
            {
                return ForUser(user, ctx, connectionId, null, false, false, ExplicitLogin.No, DenyUserInteraction.Yes, connectionHandle, host, codeDelegate);
            }
            catch (ConnectorException ex) when (onError == OnError.ReturnDefault && ex.AreCredentialsInvalid())
            {
                return new AuthenticationHelperResult<T>(default(T), false, null);
            }
        }

        /// <summary>
        /// Gets whether the background (indexer) user can be authenticated to the connection.
        /// </summary>
        public static bool IsBackgroundUserAccessible(string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle, IServerVaultDataAccess serverVaultDataAccess)
        {
            return serverVaultDataAccess.IsExtensionAuthenticationSet(CallContext.Background.CallInformation, ExtensionAuthenticationSpecialUserType.ServiceAccount, connectionId);
        }

        /// <summary>
        /// Gets the user that the call runs as at the connection: an ordinary user as self, or with
        /// the vault's shared data when the server keeps that but none of the user's own; the
        /// anonymous, owner, vault and configured users as themselves; the system's other users
        /// as the service account. Special users are one user each, whatever the user id.
        /// </summary>
        public static EffectiveUser ResolveEffectiveUser(CallContext ctx, string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle, out bool serviceAccountInUse)
        {
            CallInformation caller = ctx.CallInformation;
            ExtensionAuthenticationSpecialUserType userType = caller.SpecialUserType;
            if (userType == ExtensionAuthenticationSpecialUserType.None)
            {
                IServerVaultDataAccess server = ctx.ServerVaultDataAccess;
                if (server.IsExtensionAuthenticationSet(caller, userType, connectionId)
                    || !server.IsExtensionAuthenticationSet(caller, ExtensionAuthenticationSpecialUserType.Vault, connectionId))
                {
                    serviceAccountInUse = false;
                    return new EffectiveUser(userType, caller.UserID, AuthenticationReason.Owner);
                }
                userType = ExtensionAuthenticationSpecialUserType.Vault;
            }
            switch (userType)
            {
                case ExtensionAuthenticationSpecialUserType.Anyone:
                case ExtensionAuthenticationSpecialUserType.Owner:
                case ExtensionAuthenticationSpecialUserType.Vault:
                case ExtensionAuthenticationSpecialUserType.Configured:
                    serviceAccountInUse = false;
                    return new EffectiveUser(userType, 0, EffectiveUser.ToAuthenticationReason(userType));
                default:
                    serviceAccountInUse = true;
                    return new EffectiveUser(ExtensionAuthenticationSpecialUserType.ServiceAccount, 0, AuthenticationReason.Configured);
            }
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
            host.ServerVaultDataAccess.RemoveExtensionAuthentication(user.UserId, user.UserType, connectionId);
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
