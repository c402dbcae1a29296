using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    /// <summary>
    /// Could not acquire user permission to start authentication
    /// </summary>
    internal class AuthenticationDeniedException : AccessDeniedException
    {
        public AuthenticationDeniedException()
        {
            // Fixed error code that lets callers tell a denied authentication prompt from other
            // access-denied errors.
            this.HResult = CyviRelException.GetCyviRelErrorCode(2399u);
        }
    }
}
