using System;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Finds the application domain that an application was loaded to.
    /// </summary>
    public interface IRemoteDomainMap
    {
        /// <summary>
        /// Gets the remote domain of the application with the specified GUID.
        /// </summary>
        /// <param name="applicationGuid">The GUID of the application to look for.</param>
        /// <returns>The remote domain; or <c>null</c> if not found.</returns>
        RemoteDomain GetRemoteDomainByApplicationGuid(Guid applicationGuid);
    }
}
