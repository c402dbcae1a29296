/*
 * Captures a stored connection's id and remote handle at construction; GetConnection reads the
 * handle's value on each call rather than caching the connection.
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class ConnectionContext
	{
		public ConnectionContext(StoredConnection connection)
		{
			this.Id = connection.Id;
			this.Handle = connection.ConnectionHandle;
		}

		public string Id { get; private set; }

		public ApplicationHosting.CrossDomain.RemoteHandle<Extensibility.ExternalRepositories.IRepositoryConnection> Handle { get; private set; }

		public Extensibility.ExternalRepositories.IRepositoryConnection GetConnection() {

			return Handle.Value;
		}
	}
}
