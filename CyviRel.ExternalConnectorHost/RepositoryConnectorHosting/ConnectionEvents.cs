/*
 * Raises change and failure events for one repository connection, tagging each event with the
 * connection id given at construction. Change events fire only when at least one list is
 * non-empty, and removals hidden from the user are checked in the background instead of being
 * forwarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class ConnectionEvents
	{
		private RepositoryConnectorHost host;

		private string ExternalRepositoryConnectionId { get; set; }

		public event EventHandler<ObjectEventArgs> ObjectsChanged;

		public event EventHandler<ConnectionOperationFailedEventArgs> OperationFailed;
		public ConnectionEvents(RepositoryConnectorHost host, string connectionId)
		{
			this.host = host;
			this.ExternalRepositoryConnectionId = connectionId;
		}

		protected void RaiseObjectsChangedEvent(
			IReadOnlyCollection<ConnectorCallResult> newObjects,
			IReadOnlyCollection<ConnectorCallResult> probablyRemovedObjects,
			IReadOnlyCollection<ConnectorCallResult> updatedObjects,
			bool canUserSeeAllObjects
		)
		{
			// Copying the delegate first means that a handler unsubscribed after the null check
			// cannot make the call fail.
			var handlers = ObjectsChanged;

			if (handlers != null)
			{
				IReadOnlyCollection<ConnectorCallResult> removedObjects = probablyRemovedObjects;
				// When the user cannot see all objects, removals are held back and the latest
				// version of each is verified in a background task, with errors reported under the
				// connection's full name and id.
				if (!canUserSeeAllObjects && removedObjects.Any())
				{
					var objvers = new Common.Types.ObjVerCollection(removedObjects
						.Select(r => new Common.Types.ObjVer(r.OriginalObjVer, Common.Types.ObjVerVersion.Latest()))
						.ToList()
					);

					Task.Factory.StartNew(() => {
						var exceptionMessageKey = host.GetConnectionFullNameAndId(ExternalRepositoryConnectionId);
						host.ApplicationHost.ErrorReporter.ReportError(exceptionMessageKey, () => {
							host.VerifyVersionVisibility(CallContext.Background, Common.Types.VersionVisibilityCheckContext.PotentiallyRemovedObjectsFromIndexing, objvers); //Verify that no version in removedObjects is visible through alias or OV+V
						});
					});

					removedObjects = new List<ConnectorCallResult>();
				}

				if (newObjects.Any() || removedObjects.Any() || updatedObjects.Any())
				{
					var eventArgs = new ObjectEventArgs(ExternalRepositoryConnectionId, newObjects, removedObjects, updatedObjects);

					// The host, not this object, is passed as the sender.
					handlers(host, eventArgs);
				}
			}
		}


		protected void RaiseOperationFailedEvent(Exception error)
		{
			var handlers = OperationFailed;
			if (handlers != null)
			{
				ConnectionOperationFailedEventArgs eventArgs;
				// Connector exceptions use the dedicated event args constructor; any other
				// exception uses the general one.
				if (error is Extensibility.ExternalRepositories.Exceptions.ConnectorException)
				{
					eventArgs = new ConnectionOperationFailedEventArgs(ExternalRepositoryConnectionId, error as Extensibility.ExternalRepositories.Exceptions.ConnectorException);
				}
				else
				{
					eventArgs = new ConnectionOperationFailedEventArgs(ExternalRepositoryConnectionId, error);
				}

				handlers(this, eventArgs);
			}
		}
	}
}
