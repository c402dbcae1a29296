using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

namespace CyviRel.ExternalConnectorHost.ApplicationServiceHosts
{
    /// <summary>
    /// The service hosts of an application host, as the server access reaches them.
    /// </summary>
    public interface IServiceHosts
    {
        /// <summary>
        /// Gets the error reporter.
        /// </summary>
        ProviderErrorReporting ErrorReporter { get; }

        /// <summary>
        /// Gets the intelligence services host; or <c>null</c> if none has been created.
        /// </summary>
        IntelligenceServiceHost IntelligenceServiceHost { get; }

        /// <summary>
        /// Gets the repository connector host; or <c>null</c> if none has been created.
        /// </summary>
        RepositoryConnectorHost RepositoryConnectorHost { get; }
    }
}
