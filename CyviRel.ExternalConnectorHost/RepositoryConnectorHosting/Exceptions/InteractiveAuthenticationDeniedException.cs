/*
 * Access-denied exception for when no interactive authentication tries remain. Its constructor
 * sets HResult to a CyviRel error code built from a fixed number.
 */
using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    /// <summary>
    /// No tries left
    /// </summary>
    internal class InteractiveAuthenticationDeniedException : AccessDeniedException
    {
        public InteractiveAuthenticationDeniedException()
        {
            this.HResult = CyviRelException.GetCyviRelErrorCode(2398u);
        }
    }
}
