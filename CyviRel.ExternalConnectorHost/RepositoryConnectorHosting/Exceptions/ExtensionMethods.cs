/*
 * Helpers that test and build connector exceptions, and pick a last-change time for indexing. The
 * tests look inside AggregateConnectorException, so callers can ask about error types or exception
 * classes without unwrapping. The factory turns an ErrorType plus a message, and optionally an
 * inner exception, into a matching ConnectorException subclass by finding its constructor through
 * reflection. The indexing helper falls back from indexing info to object info, or to the DateTime
 * default.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using System;
using System.Linq;
using System.Reflection;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
	public static class ExtensionMethods
	{
		public static bool AreCredentialsInvalid(this ConnectorException ex) => ex.HasErrorOfType(ErrorType.AuthenticationFailed);
        public static bool IsNotFound(this ConnectorException ex) => ex.HasErrorOfType(ErrorType.NotFound);

        /// <summary>
        /// Checks if the exception contains the specified type of <see cref="ConnectorException"/>.
		/// Supports also <see cref="AggregateConnectorException"/> containers.
        /// </summary>
        public static bool HasExceptionOfType<T>(this ConnectorException ex) where T : ConnectorException
        {
            if (ex is T)
                return true;

            var aggregateException = ex as AggregateConnectorException;
            if (aggregateException == null)
                return false;

            // Only the aggregate's direct inner list is searched, so a T nested inside an inner
            // aggregate is not found here.
            return aggregateException.InnerConnectorExceptions.OfType<T>().Any();
        }

		public static bool HasErrorOfType(this ConnectorException ex, params ErrorType[] errorTypes)
        {
            var aggregateException = ex as AggregateConnectorException;
            // Aggregates are passed to their own method, which also checks their inner connector
            // exceptions. For a plain exception, an empty errorTypes list yields false.
            if (aggregateException != null)
                return aggregateException.HasErrorOfType(errorTypes);
            else
            {
                foreach (ErrorType type in errorTypes)
                {
                    if (ex.ErrorType == type)
                        return true;
                }
                return false;
            }
        }

		#region Creation
		public static ConnectorException CreateException(this ErrorType errorType, string message) => CreateException(errorType, new object[] { message });
		public static ConnectorException CreateException(this ErrorType errorType, string message, Exception innerException) => CreateException(errorType, new object[] { message, innerException });

		/// <summary>
		/// Each argument's runtime type selects the constructor, so every argument must be
		/// non-null. For example, NotFound with message "x" looks up NotFoundException(string) and
		/// invokes it.
		/// </summary>
		static ConnectorException CreateException(ErrorType errorType, params object[] constructorParams)
		{
            Type type;
			switch (errorType)
			{
				case ErrorType.InternalError: 
					type = typeof(ConnectorException);
                    // The plain ConnectorException takes the ErrorType as its first constructor
                    // argument, so it is prepended: InternalError with message m becomes
                    // (InternalError, m).
                    constructorParams = (new object[] { errorType }).Union(constructorParams).ToArray();
                    break;
                case ErrorType.ObjectNotFound:
                case ErrorType.FolderNotFound:
                case ErrorType.NotFound: type = typeof(NotFoundException) ; break;
				case ErrorType.AccessDenied: type = typeof(AccessDeniedException); break;
				case ErrorType.InvalidParameter:
					type = typeof(ConnectorException);
					constructorParams = (new object[] { errorType }).Union(constructorParams).ToArray();
					break;
				case ErrorType.AuthenticationFailed: type = typeof(AuthenticationFailedException); break;
				case ErrorType.Cancelled: type = typeof(CancelledException); break;
				case ErrorType.InvisibleObject: type = typeof(InvisibleException); break;
				// ErrorType values without a mapping above throw ArgumentException carrying the
				// value's name.
				default: throw new ArgumentException(errorType.ToString());
			}
			return (ConnectorException)type.GetConstructor(constructorParams.Select(p => p.GetType()).ToArray()).Invoke(constructorParams);
		}
		#endregion

		#region Indexing
		/// <summary>
		/// What <see cref="GetLastChangeForIndexing"/> answers when the connector gives no indexing info.
		/// </summary>
		public enum LastChangeUnavailable
		{
			UseDateTimeDefault,
			UseObjectVersionInfo
		}

		/// <summary>
		/// Gets the time of the object's last change from its indexing info; without one, the last
		/// modification of the object version info or the DateTime default, as chosen.
		/// </summary>
		public static DateTime GetLastChangeForIndexing(this ObjectVersionData objectData, LastChangeUnavailable lastChangeUnavailable)
		{
			DateTime? lastChange = objectData.IndexingInfo?.LastChangeUtc;
			// Example: with no indexing info and UseDateTimeDefault, the object info is not
			// consulted and default(DateTime) is returned. With UseObjectVersionInfo, a missing
			// ObjectInfo also ends at default(DateTime).
			if (lastChange == null && lastChangeUnavailable == LastChangeUnavailable.UseObjectVersionInfo)
			{
				lastChange = objectData.ObjectInfo?.LastModifiedUtc;
			}
			return lastChange ?? default(DateTime);
		}
		#endregion
	}
}
