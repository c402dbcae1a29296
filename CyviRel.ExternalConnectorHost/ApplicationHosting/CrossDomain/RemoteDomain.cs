using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// An application domain with the resolver and host created in it. The leases of remote
    /// objects that are held through a <see cref="RemoteHandle{T}"/> are renewed here until the
    /// last handle of the object is disposed or the domain is unloaded.
    /// </summary>
    public sealed class RemoteDomain
    {
        private readonly LeaseSponsor sponsor = new LeaseSponsor();

        public RemoteDomain(AppDomain appDomain, AssemblyResolver resolver, RemoteHost host)
        {
            this.AppDomain = appDomain;
            this.AssemblyResolver = resolver;
            this.RemoteHost = host;
        }

        /// <summary>
        /// Gets the application domain.
        /// </summary>
        public AppDomain AppDomain { get; }

        /// <summary>
        /// Gets the assembly resolver created within the domain.
        /// </summary>
        public AssemblyResolver AssemblyResolver { get; }

        /// <summary>
        /// Gets the remote host created within the domain.
        /// </summary>
        public RemoteHost RemoteHost { get; }

        /// <summary>
        /// Starts renewing the lease of a remote object.
        /// </summary>
        /// <param name="value">The object; objects without a lease (serialized copies, objects of this domain) are ignored.</param>
        /// <returns>The lease to pass to <see cref="Release"/>; or <c>null</c> if the object has none.</returns>
        internal ILease Sponsor(object value)
        {
            var remoteObject = value as MarshalByRefObject;
            if (remoteObject == null || !RemotingServices.IsTransparentProxy(remoteObject))
            {
                return null;
            }
            var lease = remoteObject.GetLifetimeService() as ILease;
            if (lease != null)
            {
                this.sponsor.Add(lease);
            }
            return lease;
        }

        /// <summary>
        /// Ends one sponsorship started by <see cref="Sponsor"/>.
        /// </summary>
        /// <param name="lease">The lease returned by <see cref="Sponsor"/>.</param>
        internal void Release(ILease lease)
        {
            if (lease != null)
            {
                this.sponsor.Remove(lease);
            }
        }

        /// <summary>
        /// Renews the registered leases for as long as at least one handle holds them. It lives
        /// in the host domain for as long as the remote domain can call it.
        /// </summary>
        private sealed class LeaseSponsor : MarshalByRefObject, ISponsor
        {
            private static readonly TimeSpan RenewalTime = TimeSpan.FromMinutes(2);

            private readonly Dictionary<ILease, int> handleCounts = new Dictionary<ILease, int>(new ReferenceComparer());

            public override object InitializeLifetimeService()
            {
                return null;
            }

            public void Add(ILease lease)
            {
                lock (this.handleCounts)
                {
                    this.handleCounts.TryGetValue(lease, out int count);
                    this.handleCounts[lease] = count + 1;
                    if (count == 0)
                    {
                        lease.Register(this);
                    }
                }
            }

            public void Remove(ILease lease)
            {
                lock (this.handleCounts)
                {
                    if (!this.handleCounts.TryGetValue(lease, out int count))
                    {
                        return;
                    }
                    if (count > 1)
                    {
                        this.handleCounts[lease] = count - 1;
                        return;
                    }
                    this.handleCounts.Remove(lease);
                }
                try
                {
                    lease.Unregister(this);
                }
                catch (Exception ex) when (ex is AppDomainUnloadedException || ex is RemotingException)
                {
                    // The domain is gone, and the lease with it.
                }
            }

            public TimeSpan Renewal(ILease lease)
            {
                lock (this.handleCounts)
                {
                    return this.handleCounts.ContainsKey(lease) ? RenewalTime : TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Compares proxies by reference, so that no call crosses to the remote domain.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<ILease>
        {
            public bool Equals(ILease x, ILease y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(ILease obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
