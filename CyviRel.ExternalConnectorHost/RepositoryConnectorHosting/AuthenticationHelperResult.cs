using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// What a call made through <see cref="AuthenticationHelper"/> returned, and the
    /// authentication data to store for the user afterwards.
    /// </summary>
    /// <typeparam name="T">The type of the result.</typeparam>
    public class AuthenticationHelperResult<T>
    {
        public AuthenticationHelperResult(T result, bool updateAuthenticationDataToCache, ExtensionAuthenticationResponse updatedResponse)
        {
            this.Result = result;
            this.UpdateAuthenticationDataToCache = updateAuthenticationDataToCache;
            this.UpdatedResponse = updatedResponse;
        }

        /// <summary>
        /// Gets the result of the call.
        /// </summary>
        public T Result { get; }

        /// <summary>
        /// Gets whether the connector updated the authentication data, which then is to be stored.
        /// </summary>
        public bool UpdateAuthenticationDataToCache { get; }

        /// <summary>
        /// Gets the updated authentication data.
        /// </summary>
        public ExtensionAuthenticationResponse UpdatedResponse { get; }
    }
}
