/*
 * Wraps an AggregateException as a single ConnectorException. It keeps only the inner
 * ConnectorExceptions and reduces their error types to one shared type. If the types disagree, or
 * any inner exception is not a ConnectorException, the result is InternalError.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
	[Serializable]
	public class AggregateConnectorException : ConnectorException
	{
        public IReadOnlyList<ConnectorException> InnerConnectorExceptions { get; private set; }

        public AggregateConnectorException(AggregateException ex) 
			: base(ParseErrorType(ex), ex.Message, ex) 
        {
            // Inner exceptions that are not ConnectorExceptions are dropped here, so
            // HasErrorOfType cannot see them. Their presence shows only through the InternalError
            // that ParseErrorType chooses.
            InnerConnectorExceptions = ex.InnerExceptions.OfType<ConnectorException>().ToList();
        }

        public bool HasErrorOfType(params ErrorType[] errorTypes)
        {
            foreach (ErrorType type in errorTypes)
            {
                if (ErrorType == type)
                    return true;
            }
            if (InnerConnectorExceptions.Any(ex => ex.HasErrorOfType(errorTypes)))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Examples: inner exceptions {NotFound, NotFound} give NotFound. {NotFound, AccessDenied}
        /// gives InternalError. An empty inner list also gives InternalError, because errorType
        /// stays null.
        /// </summary>
        public static ErrorType ParseErrorType(AggregateException ex)
        {
            ErrorType? errorType = null;
            var connectorExceptions = ex.InnerExceptions.OfType<ConnectorException>().ToList();
            if (connectorExceptions.Count != ex.InnerExceptions.Count)
                errorType = ErrorType.InternalError;
            foreach (var inner in connectorExceptions)
            {
                if (errorType == null)
                    errorType = inner.ErrorType;
                else if (errorType != inner.ErrorType)
                {
                    errorType = null; // Multiple exception types, so revert to the aggregate type.
                    break;
                }
            }
            if (errorType != null)
                return errorType.Value;
            else
                return ErrorType.InternalError;
		}
	}
}
