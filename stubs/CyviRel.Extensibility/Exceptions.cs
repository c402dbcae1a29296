// Stand-in for CyviRel.Extensibility.ExternalRepositories.Exceptions: the errors connectors throw, each with its ErrorType.
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories.Exceptions
{
    /// <summary>
    /// A connector error. Serializable with its error type, so it keeps it across AppDomains.
    /// </summary>
    [Serializable]
    public class ConnectorException : Exception
    {
        public ConnectorException(ErrorType errorType, string message)
            : base(message)
        {
            this.ErrorType = errorType;
        }

        public ConnectorException(ErrorType errorType, string message, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorType = errorType;
        }

        protected ConnectorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.ErrorType = (ErrorType)info.GetInt32(nameof(this.ErrorType));
        }

        public ErrorType ErrorType { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(this.ErrorType), (int)this.ErrorType);
        }
    }

    [Serializable]
    public class AccessDeniedException : ConnectorException
    {
        public AccessDeniedException()
            : base(ErrorType.AccessDenied, null)
        {
        }

        public AccessDeniedException(string message)
            : base(ErrorType.AccessDenied, message)
        {
        }

        public AccessDeniedException(string message, Exception innerException)
            : base(ErrorType.AccessDenied, message, innerException)
        {
        }

        protected AccessDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class NotFoundException : ConnectorException
    {
        public NotFoundException(string message)
            : base(ErrorType.NotFound, message)
        {
        }

        public NotFoundException(string message, Exception innerException)
            : base(ErrorType.NotFound, message, innerException)
        {
        }

        protected NotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class AuthenticationFailedException : ConnectorException
    {
        public AuthenticationFailedException(string message)
            : base(ErrorType.AuthenticationFailed, message)
        {
        }

        public AuthenticationFailedException(string message, Exception innerException)
            : base(ErrorType.AuthenticationFailed, message, innerException)
        {
        }

        protected AuthenticationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CancelledException : ConnectorException
    {
        public CancelledException(string message)
            : base(ErrorType.Cancelled, message)
        {
        }

        public CancelledException(string message, Exception innerException)
            : base(ErrorType.Cancelled, message, innerException)
        {
        }

        protected CancelledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class InvisibleException : ConnectorException
    {
        public InvisibleException(string message)
            : base(ErrorType.InvisibleObject, message)
        {
        }

        public InvisibleException(string message, Exception innerException)
            : base(ErrorType.InvisibleObject, message, innerException)
        {
        }

        protected InvisibleException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
