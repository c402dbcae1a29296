/*
 * Bundles one intelligence provider instance with its application info, the remote handles for its
 * service and provider objects, and a processed copy of its declaration. The constructor stores
 * the handles and creates an empty processed declaration. Populate must then be called to fill
 * that declaration and to build FullNameAndId, which stays null until then. Dispose releases both
 * remote handles.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.IntelligenceServices;
using System;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    public sealed class IntelligenceProviderWithProcessedDeclaration : IDisposable
    {
        public IntelligenceProviderWithProcessedDeclaration(string providerInstanceId, VaultApplicationInfo appInfo, RemoteHandle<IIntelligenceService> serviceHandle, RemoteHandle<IIntelligenceProvider> providerHandle, RemoteDomain domain)
        {
            this.InstanceId = providerInstanceId;
            this.ApplicationInfo = appInfo;
            this.Service = serviceHandle;
            this.Provider = providerHandle;
            this.ProcessedDeclaration = new IntelligenceServiceProcessedDeclaration();
        }

        public string InstanceId { get; }
        public VaultApplicationInfo ApplicationInfo { get; }
        public RemoteHandle<IIntelligenceService> Service { get; }
        public RemoteHandle<IIntelligenceProvider> Provider { get; }

        public IntelligenceServiceProcessedDeclaration ProcessedDeclaration { get; }

        /// <summary>
        /// Uses the provider handle's RemoteDomain, so Provider must not be null here, although
        /// Dispose tolerates null handles.
        /// </summary>
        public void Populate(IServerVaultDataAccess serverVaultDataAccess, IntelligenceServiceDeclaration declaration)
        {
            // Pass in the domain to wrap remote objects in remote handles.
            this.ProcessedDeclaration.Populate(serverVaultDataAccess, declaration, Provider.RemoteDomain);

            // After declaration has been processed, make human readable version of the name including both the id and the name for easier debugging of issues.
            PopulateFullName();
        }

        public string FullNameAndId { get; private set; }

        /// <summary>
        /// Populate combined name for logging purposes
        /// </summary>
        private void PopulateFullName()
        {
            var appName = ApplicationInfo.Name;
            // A null service handle or null value gives an empty service name rather than an
            // exception.
            var serviceName = Service?.Value?.Name ?? "";

            string parentName = "";
            // The name is shown once when the app and service names match: app "Foo", service
            // "Bar" and id "x1" give "Foo: Bar (x1)", while both being "Foo" gives "Foo (x1)".
            if (appName != serviceName)
            {
                parentName = $"{appName}: {serviceName}";
            }
            else
            {
                parentName = $"{serviceName}";
            }

            FullNameAndId = $"{parentName} ({this.InstanceId})";
        }

        public void Dispose()
        {
            Service?.Dispose();
            Provider?.Dispose();
        }
    }
}
