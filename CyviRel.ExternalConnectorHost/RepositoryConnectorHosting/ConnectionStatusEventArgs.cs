/*
 * Describes a connection status change by connection id and reason. ConnectionCache clears any
 * unresponsive mark for the id on every such event, whatever the reason.
 */
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public class ConnectionStatusEventArgs : EventArgs
    {
        public string ConnectionId { get; private set; }
        public StatusChange Reason { get; private set; }

        public ConnectionStatusEventArgs(string connectionId, StatusChange statusChange)
        {
            this.ConnectionId = connectionId;
            this.Reason = statusChange;
        }

        public enum StatusChange
        {
            ConfigurationUpdated = 0,
            Invalidated,
            TimedOut
        }
    }
}
