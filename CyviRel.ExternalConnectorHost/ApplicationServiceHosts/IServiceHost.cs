using CyviRelAPI;
using System;

namespace CyviRel.ExternalConnectorHost.ApplicationServiceHosts
{
    /// <summary>
    /// A host of one kind of application services, created by the application host.
    /// </summary>
    public interface IServiceHost : IDisposable
    {
        /// <summary>
        /// Prepares for stopping; no critical tasks should be initiated after this.
        /// </summary>
        void PrepareToStop();

        /// <summary>
        /// Stops the host; called before it is disposed.
        /// </summary>
        /// <param name="permanentVault">The permanent login of the host.</param>
        void Stop(Vault permanentVault);
    }
}
