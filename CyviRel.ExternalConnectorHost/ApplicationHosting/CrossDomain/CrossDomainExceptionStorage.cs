using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Holds, per thread, the last exception that an application domain could not pass to this
    /// domain as it is, in binary-serialized form. Application domains write it through the
    /// host's instance (see <see cref="RemoteHost.Initialize"/>); a cross-domain call runs on the
    /// caller's thread, so the payload lands in the slot of the thread that made the call.
    /// </summary>
    public class CrossDomainExceptionStorage : MarshalByRefObject
    {
        /// <summary>
        /// The key under which <see cref="Capture{T}"/> attaches a payload to the exception it lets through.
        /// </summary>
        internal const string PayloadKey = "CyviRel.CrossDomainException";

        private static readonly CrossDomainExceptionStorage local = new CrossDomainExceptionStorage();

        private readonly ThreadLocal<byte[]> data = new ThreadLocal<byte[]>();

        /// <summary>
        /// Gets the storage of the current domain.
        /// </summary>
        public static CrossDomainExceptionStorage Local
        {
            get { return local; }
        }

        /// <summary>
        /// The storage lives as long as its domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Gets the payload stored for the current thread.
        /// </summary>
        /// <returns>The serialized exception; or <c>null</c> if none.</returns>
        public byte[] Get()
        {
            return this.data.Value;
        }

        /// <summary>
        /// Stores a payload for the current thread; <c>null</c> clears it.
        /// </summary>
        /// <param name="serializedException">The serialized exception.</param>
        public void Set(byte[] serializedException)
        {
            this.data.Value = serializedException;
        }

        /// <summary>
        /// Runs the body with an empty slot. A payload stored by the body's failing call is
        /// attached to the exception that leaves the body, so that it reaches the thread that
        /// observes the failure; the slot is empty afterwards.
        /// </summary>
        /// <typeparam name="T">The result type.</typeparam>
        /// <param name="body">The work, typically on a thread-pool thread.</param>
        /// <returns>The result of the body.</returns>
        public T Capture<T>(Func<T> body)
        {
            this.Set(null);
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                var payload = this.Get();
                if (payload != null)
                {
                    ex.Data[PayloadKey] = payload;
                }
                throw;
            }
            finally
            {
                this.Set(null);
            }
        }

        /// <summary>
        /// Serializes an exception for another domain.
        /// </summary>
        /// <returns>The payload; or <c>null</c> if the exception cannot be serialized.</returns>
        internal static byte[] Serialize(Exception exception)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain)).Serialize(stream, exception);
                    return stream.ToArray();
                }
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a payload back, binding unknown exception types with <see cref="ExceptionBinder"/>.
        /// </summary>
        /// <returns>The exception; or <c>null</c> if the payload cannot be read.</returns>
        internal static Exception Deserialize(byte[] payload)
        {
            try
            {
                using (var stream = new MemoryStream(payload))
                {
                    var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain))
                    {
                        Binder = new ExceptionBinder()
                    };
                    return formatter.Deserialize(stream) as Exception;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
