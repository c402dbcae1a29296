/*
 * Carries a failed connector operation to ConnectionCache.HandleOperationFailed: the connection
 * id, the error, and MaybeTimeout, which each constructor computes once with
 * ErrorHelper.IsLikelyExternallyTransientError. The cache starts a background aliveness test only
 * when MaybeTimeout is true and the connection is still cached.
 */
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public class ConnectionOperationFailedEventArgs : EventArgs
    {
        public string ConnectionId { get; private set; }
        public Exception Exception { get; private set; }
        public bool MaybeTimeout { get; private set; }

        public ConnectionOperationFailedEventArgs(string connectionId, ConnectorException connectorError)
        {
            this.ConnectionId = connectionId;
            this.Exception = connectorError;
            this.MaybeTimeout = ErrorHelper.IsLikelyExternallyTransientError(connectorError);
        }

        public ConnectionOperationFailedEventArgs(string connectionId, Exception error)
        {
            this.ConnectionId = connectionId;
            this.Exception = error;
            this.MaybeTimeout = ErrorHelper.IsLikelyExternallyTransientError(error);
        }
    }
}
