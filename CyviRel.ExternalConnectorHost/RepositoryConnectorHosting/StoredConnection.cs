using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// An open repository connection, with the application and service it came from.
    /// </summary>
    public class StoredConnection
    {
        private readonly string displayName;

        public StoredConnection(
            string id,
            RemoteHandle<IRepositoryConnection> connectionHandle,
            IApplicationContext applicationContext,
            RemoteHandle<IRepositoryConnectorService> serviceHandle)
        {
            this.Id = id;
            this.ConnectionHandle = connectionHandle;
            this.ApplicationContext = applicationContext;
            this.ServiceHandle = serviceHandle;
            // The declaration is a serialized copy, so it is read once.
            var declaration = connectionHandle.Value.Declaration;
            this.Declaration = new RemoteHandle<RepositoryConnectorDeclaration>(declaration, connectionHandle.RemoteDomain);
            this.ResponsivenessCheck = declaration?.ResponsivenessCheck ?? new ResponsivenessCheckOptions();
            this.displayName = declaration?.DisplayName ?? "";
        }

        /// <summary>
        /// Gets the connection id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets the handle of the connection.
        /// </summary>
        public RemoteHandle<IRepositoryConnection> ConnectionHandle { get; }

        /// <summary>
        /// Gets the connection.
        /// </summary>
        public IRepositoryConnection Connection => this.ConnectionHandle.Value;

        /// <summary>
        /// Gets the declaration of the connection, as read when it was stored.
        /// </summary>
        public RemoteHandle<RepositoryConnectorDeclaration> Declaration { get; }

        /// <summary>
        /// Gets the application that provides the connection.
        /// </summary>
        public IApplicationContext ApplicationContext { get; }

        /// <summary>
        /// Gets the handle of the service that created the connection.
        /// </summary>
        public RemoteHandle<IRepositoryConnectorService> ServiceHandle { get; }

        /// <summary>
        /// Gets how the responsiveness of the connection is checked.
        /// </summary>
        public ResponsivenessCheckOptions ResponsivenessCheck { get; }

        /// <summary>
        /// Gets a name for reports, e.g. "App: Connector (id)", or "Connector (id)" when the
        /// application and the connector have the same name.
        /// </summary>
        public string GetConnectionFullNameAndId()
        {
            string appName = this.ApplicationContext?.Name ?? "";
            string parentName = (appName != this.displayName && appName != "") ? $"{appName}: {this.displayName}" : this.displayName;
            return $"{parentName} ({this.Id})";
        }
    }
}
