/*
 * Access-denied exception for a connection that does not respond. Its message fills the
 * ErrorStrings format with the connection ID, and the type is serializable.
 */
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    /// <summary>
    /// The connection is unresponsive
    /// </summary>
    [Serializable]
    internal class UnresponsiveConnectionException : AccessDeniedException
    {
        public UnresponsiveConnectionException(string connectionId)
            : base(string.Format(ErrorStrings.ConnectionUnavailableOrDisabled, connectionId))
        {
        }
    }
}
