using System;
using System.Runtime.Serialization;
using System.Text;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Copies exceptions that came from application domains into plain ones that can be kept,
    /// reported or passed on after those domains are gone.
    /// </summary>
    public static class CrossDomainException
    {
        /// <summary>
        /// Formats an exception and its inner exceptions, including an exception that the failing
        /// domain stored for it (see <see cref="CrossDomainExceptionStorage.Capture{T}"/>).
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The text; empty for null.</returns>
        public static string Format(Exception exception)
        {
            return Clean(exception)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Creates a copy of an exception that keeps the type name, message, HRESULT, source and
        /// stack trace of each exception in the chain but references no object or type of another
        /// domain. An exception that carries a payload from <see cref="CrossDomainExceptionStorage"/>
        /// and has no inner exception gets the deserialized payload as its inner exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The copy; or <c>null</c> for null.</returns>
        public static Exception Clean(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }
            if (exception is CleanedException)
            {
                return exception;
            }

            Exception inner = exception.InnerException;
            if (inner == null && exception.Data[CrossDomainExceptionStorage.PayloadKey] is byte[] payload)
            {
                inner = CrossDomainExceptionStorage.Deserialize(payload);
            }
            return new CleanedException(exception, Clean(inner));
        }

        /// <summary>
        /// The copy made by <see cref="Clean"/>.
        /// </summary>
        [Serializable]
        private sealed class CleanedException : Exception
        {
            private readonly string typeName;
            private readonly string stackTrace;

            public CleanedException(Exception original, Exception inner)
                : base(original.Message, inner)
            {
                this.typeName = original.GetType().FullName;
                this.stackTrace = original.StackTrace;
                this.HResult = original.HResult;
                this.Source = original.Source;
            }

            private CleanedException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
                this.typeName = info.GetString(nameof(this.typeName));
                this.stackTrace = info.GetString(nameof(this.stackTrace));
            }

            public override string StackTrace => this.stackTrace;

            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue(nameof(this.typeName), this.typeName);
                info.AddValue(nameof(this.stackTrace), this.stackTrace);
            }

            public override string ToString()
            {
                var text = new StringBuilder(this.typeName);
                if (!string.IsNullOrEmpty(this.Message))
                {
                    text.Append(": ").Append(this.Message);
                }
                if (this.InnerException != null)
                {
                    text.Append(" ---> ").Append(this.InnerException).AppendLine().Append("   --- End of inner exception stack trace ---");
                }
                if (!string.IsNullOrEmpty(this.stackTrace))
                {
                    text.AppendLine().Append(this.stackTrace);
                }
                return text.ToString();
            }
        }
    }
}
