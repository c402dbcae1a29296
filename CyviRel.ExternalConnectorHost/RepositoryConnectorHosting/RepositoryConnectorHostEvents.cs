using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Handles the Repository connector events.
	/// </summary>
	/// <remarks>
	/// <para>Use <see cref="ForSystem(string)"/> to receive events for a specific Repository connector.</para>
	/// </remarks>
	public class RepositoryConnectorHostEvents
		: IDisposable
	{
		/// <summary>
		/// Invoked when repository connection status is changed.
		/// </summary>
		/// <remarks>This is invoked, for example, if a repository connector resolution is changed (and People list must be shown)</remarks>
		public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

		/// <summary>
		/// A lock for the objects to which events have been bound.
		/// </summary>
		System.Threading.ReaderWriterLockSlim eventsLock = new System.Threading.ReaderWriterLockSlim();
		/// <summary>
		/// All bound objects.
		/// </summary>
		Dictionary<string, ConnectionEventInvoker> eventsBySystem = new Dictionary<string, ConnectionEventInvoker>();

		/// <summary>
		/// Invoker of repository connector's events.
		/// </summary>
		class ConnectionEventInvoker : ConnectionEvents
		{
			/// <summary>
			/// Creates a new instance that invokes the events of a connector.
			/// </summary>
			/// <param name="parentRepositoryConnectorHost">The parent host.</param>
			/// <param name="connectionId">The connector id.</param>
			internal ConnectionEventInvoker(RepositoryConnectorHost parentRepositoryConnectorHost, string connectionId)
				: base(parentRepositoryConnectorHost, connectionId)
			{
			}

			/// <summary>
			/// Raises the ObjectsChanged event.
			/// </summary>
			/// <param name="newObjects">The new objects that comply with current search criteria ("in <see cref="Extensibility.IConnectorGeneral"/> view")</param>
			/// <param name="probablyRemovedObjects">The probably removed objects that don't necessarily comply with current search criteria anymore (e.g. deleted from repository)</param>
			/// <param name="updatedObjects">The parsed objects that are now visible in a different way (e.g. moved to another folder).</param>
			/// <param name="canUserSeeAllObjects">A flag indicating whether the user can see all objects in this repository.</param>
			internal new void RaiseObjectsChangedEvent(IReadOnlyCollection<ConnectorCallResult> newObjects, IReadOnlyCollection<ConnectorCallResult> probablyRemovedObjects, IReadOnlyCollection<ConnectorCallResult> updatedObjects, Boolean canUserSeeAllObjects)
				=> base.RaiseObjectsChangedEvent(newObjects, probablyRemovedObjects, updatedObjects, canUserSeeAllObjects);

			/// <summary>
			/// Raises the OperationFailed event.
			/// </summary>
			/// <param name="error">The error.</param>
			internal new void RaiseOperationFailedEvent(Exception error)
				=> base.RaiseOperationFailedEvent(error);
		}

		/// <summary>
		/// Creates a new instance that invokes events for <paramref name="host"/>.
		/// </summary>
		/// <param name="host">The host.</param>
		public RepositoryConnectorHostEvents(RepositoryConnectorHost host)
		{
			this.host = host;
		}

		/// <summary>
		/// Gets the <see cref="ConnectionEvents"/> object that can be used to handle the events of the repository connector.
		/// </summary>
		/// <param name="externalRepositoryName">The external repository name (=the repository connector ID)></param>
		/// <returns>The events object.</returns>
		public ConnectionEvents ForSystem(string externalRepositoryName)
			=> this.ForInvoking(externalRepositoryName);

		/// <summary>
		/// Invokes events related to objects.
		/// </summary>
		/// <param name="context">The extension context.</param>
		/// <param name="affectedObjects">The visibility check responses.</param>
		internal void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<VersionVisibilityCheckResponse> affectedObjects)
		{
			// Responses that are successful and still visible fall into neither list and are not
			// reported.
			List<ConnectorCallResult> removedObjects = new List<ConnectorCallResult>();
			List<ConnectorCallResult> updatedObjects = new List<ConnectorCallResult>();
			foreach (VersionVisibilityCheckResponse response in affectedObjects)
			{
				// Filter responses:
				if (IsRemoved(response.Error))
				{
					// The object is definitely removed: Add it to the list of removed objects.
					removedObjects.Add(ConnectorCallResult.ConstructFrom(context, response));
				}
				else if (response.Successful && !response.Visible)
				{
					// The object is no longer visible: Either pass a new version or report the old ones as removed.
					if (response.LatestVisibleVersion != null)
					{
						// Changed: The object has a new latest version as far as this user is concerned: Add it to updated object list
						updatedObjects.Add(ConnectorCallResult.ConstructFrom(context, response));
					}
					else
					{
						// Removed: There is no current version: Add it to removed objects list
						removedObjects.Add(ConnectorCallResult.ConstructFrom(context, response));
					}
				}
			}

			// Get the id for trapping events to find the proper openings.
			string externalRepositoryConnectionId = context.ConnectionId;
			// The connection id and the flag are copied into locals before the task starts, so the
			// task reads values taken at call time rather than the context later.
			Boolean canUserSeeAllObjects = context.CanUserSeeAllObjects;
			// Run the rest of the method in separate thread.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				// The event is raised through the error reporter so that an exception thrown by a
				// listener is reported under the connection's full name instead of being lost in
				// the task.
				context.Host.ApplicationHost.ErrorReporter.ReportError(
					// Get the full name, includes detection of Vault that the repository connector exists on.
					context.Host.GetConnectionFullNameAndId(externalRepositoryConnectionId),
					// This is the actual error reporter.
					() =>
					{
						// The invoker is resolved inside the background task, so it is created on
						// first use if no listener has asked for this connection yet.
						var e = this.ForInvoking(externalRepositoryConnectionId);

						// Only raise the Objects changed event when there's something to report
						if (removedObjects.Any() || updatedObjects.Any())
						{
							// This overload never reports new objects, since visibility checks
							// only reveal removals or newer versions; an empty list is passed
							// instead of null.
							e.RaiseObjectsChangedEvent(new List<ConnectorCallResult>(), removedObjects, updatedObjects, canUserSeeAllObjects);
						}
					});
			});
		}

		/// <summary>
		/// Invokes events related to objects.
		/// </summary>
		/// <param name="context">The extension context.</param>
		/// <param name="affectedObjects">The visibility check responses with full object data.</param>
		internal void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<ConnectorCallResult> affectedObjects)
		{
			List<ConnectorCallResult> newObjects = new List<ConnectorCallResult>();
			List<ConnectorCallResult> removedObjects = new List<ConnectorCallResult>();
			List<ConnectorCallResult> updatedObjects = new List<ConnectorCallResult>();
			// A result whose error is ObjectNotFound counts as removed even when it is not
			// successful; other failed results are skipped.
			foreach (ConnectorCallResult result in affectedObjects)
			{
				// Filter responses:
				if (IsRemoved(result.Error))
				{
					// Added directly to the removed objects list
					removedObjects.Add(result);
				}
				else if (result.Successful)
				{
					// Cases: Object added; Object updated; Object removed

					// Is this a case of a new object?
					if (result.CurrentObjectVersionIdentity != null && result.OriginalObjectVersionIdentity == null)
					{
						// New object discovered / added.
						newObjects.Add(result);
					}
					// Is the object updated (=Has a new version v2 that differs from the one in CyviRel (v1)); without a current version it is removed
					// Object updated
					else if (result.CurrentObjectVersionIdentity != null && !result.OriginalObjectVersionIdentity.IsLatest && result.CurrentObjectVersionIdentity != result.OriginalObjectVersionIdentity)
					{
						// Changed: The object has a new latest version as far as this user is concerned: Add it to updated object list
						updatedObjects.Add(result);
					}
					// Object removed
					else if (result.CurrentObjectVersionIdentity == null && result.OriginalObjectVersionIdentity != null)
					{
						// Removed: There is no current version: Add it to removed objects list
						removedObjects.Add(result);
					}
				}
			}

			// Get the id for trapping events to find the proper openings.
			string externalRepositoryConnectionId = context.ConnectionId;
			// Unlike the other overload, the task below reaches the host through this instance, so
			// it depends on the host field still being set when the task runs.
			Boolean canUserSeeAllObjects = context.CanUserSeeAllObjects;
			// Run the rest of the method in separate thread.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				this.host.ApplicationHost.ErrorReporter.ReportError(
					// Get the full name, includes detection of Vault that the repository connector exists on.
					this.host.GetConnectionFullNameAndId(externalRepositoryConnectionId),
					// This is the actual error reporter.
					() =>
					{
						var e = this.ForInvoking(externalRepositoryConnectionId);

						// Only raise the Objects changed event when there's something to report
						if (newObjects.Any() || removedObjects.Any() || updatedObjects.Any())
						{
							e.RaiseObjectsChangedEvent(newObjects, removedObjects, updatedObjects, canUserSeeAllObjects);
						}
					});
			});
		}

		/// <summary>
		/// Invokes the operation failed event.
		/// </summary>
		/// <param name="connectionId">The connection id which causeed the error.</param>
		/// <param name="error">The error which caused the failure.</param>
		internal void RaiseOperationFailedEvent(string connectionId, Exception error)
		{
			// The event is raised on a pool thread, so the caller returns before listeners run and
			// any listener failure goes to the error reporter.
			System.Threading.Tasks.Task.Run(() =>
			{
				this.host.ApplicationHost.ErrorReporter.ReportError(
					// Get the full name, includes detection of Vault that the repository connector exists on.
					this.host.GetConnectionFullNameAndId(connectionId),
					// This is the actual error reporter.
					() => this.ForInvoking(connectionId).RaiseOperationFailedEvent(error));
			});
		}

		/// <summary>
		/// Notifies that a connection's configuration was updated.
		/// </summary>
		/// <param name="connectionId">The connection id.</param>
		internal void ConnectionConfigurationUpdated(string connectionId)
		{
			// Listeners run synchronously on the caller's thread, so an exception from a handler
			// reaches the caller.
			ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(connectionId, ConnectionStatusEventArgs.StatusChange.ConfigurationUpdated));
		}

		/// <summary>
		/// Notifies that a connection has been invalidated.
		/// </summary>
		/// <param name="connectionId">The connection id.</param>
		internal void ConnectionInvalidated(string connectionId)
		{
			ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(connectionId, ConnectionStatusEventArgs.StatusChange.Invalidated));
		}

		/// <summary>
		/// Checks whether a response to a visibility check indiates that the object no longer exists in the external repository.
		/// </summary>
		/// <param name="response">The response of the visibility check.</param>
		/// <returns>If the response says that the object doesn't exist.</returns>
		static bool IsRemoved(ErrorInfo response)
			=> response?.Type == ErrorType.ObjectNotFound;

		/// <summary>
		/// The host instance for finding the connectors.
		/// </summary>
		RepositoryConnectorHost host;
		/// <summary>
		/// Internal disposedValue field.
		/// </summary>
		bool disposedValue = false;

		/// <summary>
		/// Gets the event invoker for the repository connector with name <paramref name="externalRepositoryName"/>
		/// </summary>
		/// <param name="externalRepositoryName">The external repository's name.</param>
		/// <returns>The event invoking object.</returns>
		ConnectionEventInvoker ForInvoking(string externalRepositoryName)
		{
			// Lookups take only the read lock so that concurrent raisers of existing connections
			// don't block each other; the write lock is entered only on a miss.
			this.eventsLock.EnterReadLock();
			try
			{
				ConnectionEventInvoker invoker = null;
				if (this.eventsBySystem.TryGetValue(externalRepositoryName, out invoker))
					return invoker;
			}
			finally
			{
				this.eventsLock.ExitReadLock();
			}

			// The read lock is released before the write lock is taken, because a read lock cannot
			// be upgraded on a ReaderWriterLockSlim without a recursion error. Another thread may
			// add the same key in between, so the entry is checked again below.
			this.eventsLock.EnterWriteLock();
			try
			{
				ConnectionEventInvoker invoker = null;
				// The second lookup keeps exactly one invoker per connection id even when two
				// threads miss at once; handlers bound through ForSystem stay on that same object.
				if (!this.eventsBySystem.TryGetValue(externalRepositoryName, out invoker))
				{
					invoker = new ConnectionEventInvoker(this.host, externalRepositoryName);
					this.eventsBySystem[externalRepositoryName] = invoker;
				}
				return invoker;
			}
			finally
			{
				this.eventsLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Disposes of all resources.
		/// </summary>
		/// <param name="disposing">If this is not called from finalizer and other objects can be disposed.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing. Tasks that are still queued may
			// call ForInvoking after this point and find the lock disposed and the map null.
			if (!this.disposedValue)
			{
				if (disposing)
				{
					this.eventsLock.Dispose();
				}

				// Invokers already handed out through ForSystem are only dropped from the map
				// here; they are not disposed.
				this.host = null;
				this.eventsBySystem.Clear();
				this.eventsBySystem = null;
				this.disposedValue = true;
			}
		}

		/// <summary>
		/// Disposes of all resources.
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			this.Dispose(true);
		}
	}
}
