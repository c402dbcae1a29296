using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Objects of one repository connection that were found new, removed or updated.
    /// </summary>
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(
            string connectionId,
            IReadOnlyCollection<ConnectorCallResult> newObjects,
            IReadOnlyCollection<ConnectorCallResult> removedObjects,
            IReadOnlyCollection<ConnectorCallResult> updatedObjects)
        {
            this.ExternalRepositoryName = connectionId;
            this.NewObjects = newObjects;
            this.RemovedObjects = removedObjects;
            this.UpdatedObjects = updatedObjects;
        }

        /// <summary>
        /// Gets the external repository name, i.e. the repository connection id.
        /// </summary>
        public string ExternalRepositoryName { get; }

        public IReadOnlyCollection<ConnectorCallResult> NewObjects { get; }

        public IReadOnlyCollection<ConnectorCallResult> RemovedObjects { get; }

        public IReadOnlyCollection<ConnectorCallResult> UpdatedObjects { get; }
    }
}
