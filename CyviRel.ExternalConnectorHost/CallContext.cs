using CyviRel.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// The user on whose behalf the host calls a repository connector, together with the server
    /// access through which that user's data is kept.
    /// </summary>
    public class CallContext
    {
        private static List<CallInformation> systemUsers = new List<CallInformation>();

        private static CallContext background;

        private readonly IServerVaultDataAccess serverVaultDataAccess;

        /// <summary>
        /// Creates the context of a call.
        /// </summary>
        /// <param name="callInformation">The user and session of the call.</param>
        /// <param name="serverVaultDataAccess">The server access.</param>
        public CallContext(CallInformation callInformation, IServerVaultDataAccess serverVaultDataAccess)
        {
            this.CallInformation = callInformation;
            this.serverVaultDataAccess = serverVaultDataAccess;
        }

        /// <summary>
        /// Gets the system users given at start; a serializable list, so that it can be passed on
        /// to application domains.
        /// </summary>
        public static IReadOnlyList<CallInformation> SystemUsers
        {
            get { return systemUsers; }
        }

        /// <summary>
        /// Gets the context for work that the system does by itself, e.g. indexing and
        /// responsiveness checks: the first system user.
        /// </summary>
        /// <exception cref="InvalidOperationException">The system contexts have not been initialized.</exception>
        public static CallContext Background
        {
            get
            {
                return background ?? throw new InvalidOperationException("The system call contexts have not been initialized.");
            }
        }

        /// <summary>
        /// Gets the user and session of the call.
        /// </summary>
        public CallInformation CallInformation { get; }

        /// <summary>
        /// Gets the server access through which the user's data is kept.
        /// </summary>
        public IServerVaultDataAccess ServerVaultDataAccess => this.serverVaultDataAccess;

        /// <summary>
        /// Sets the system users and the server access for the contexts of this domain.
        /// </summary>
        /// <param name="systemUsers">The system users; the first one is used for background work.</param>
        /// <param name="serverVaultDataAccess">The server access.</param>
        public static void InitializeSystemContexts(IEnumerable<CallInformation> systemUsers, IServerVaultDataAccess serverVaultDataAccess)
        {
            var users = systemUsers?.ToList() ?? new List<CallInformation>();
            CallContext.systemUsers = users;
            CallContext.background = users.Count > 0 ? new CallContext(users[0], serverVaultDataAccess) : null;
        }

        /// <summary>
        /// Stores the authentication data of a user for an extension through the server.
        /// </summary>
        public void AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string connectionId, string userName, ExtensionAuthenticationResponse data)
        {
            this.serverVaultDataAccess.AddOrUpdateExtensionAuthentication(userId, userType, connectionId, userName, data);
        }
    }
}
