using System;
using System.Runtime.Remoting.Lifetime;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Holds an object of an application domain and keeps it alive for the life of that domain,
    /// until the handle is disposed.
    /// </summary>
    /// <typeparam name="T">The type of the object.</typeparam>
    public sealed class RemoteHandle<T> : IDisposable where T : class
    {
        /// <summary>
        /// The lease renewed for this handle; null once disposed or if the object has none.
        /// </summary>
        private ILease lease;

        /// <summary>
        /// Wraps any value, including serialized copies and null; <see cref="RemoteHandle.Wrap"/>
        /// gives no handle for null.
        /// </summary>
        /// <param name="value">The object.</param>
        /// <param name="domain">The domain the object lives in.</param>
        public RemoteHandle(T value, RemoteDomain domain)
        {
            this.Value = value;
            this.RemoteDomain = domain;
            this.lease = domain?.Sponsor(value);
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Gets the domain the object lives in.
        /// </summary>
        public RemoteDomain RemoteDomain { get; }

        /// <summary>
        /// Ends the sponsorship of the object; the object itself is not disposed.
        /// </summary>
        public void Dispose()
        {
            var leaseToRelease = System.Threading.Interlocked.Exchange(ref this.lease, null);
            this.RemoteDomain?.Release(leaseToRelease);
        }
    }

    /// <summary>
    /// Creates remote handles.
    /// </summary>
    public static class RemoteHandle
    {
        /// <summary>
        /// Wraps an object of the domain in a handle.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="value">The object.</param>
        /// <param name="domain">The domain the object lives in.</param>
        /// <returns>The handle; or <c>null</c> if <paramref name="value"/> is null.</returns>
        public static RemoteHandle<T> Wrap<T>(T value, RemoteDomain domain) where T : class
        {
            if (value == null)
            {
                return null;
            }
            return new RemoteHandle<T>(value, domain);
        }
    }
}
