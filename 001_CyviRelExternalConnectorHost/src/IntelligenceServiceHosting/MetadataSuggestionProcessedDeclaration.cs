using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// One suggestion declaration of a provider, resolved against the vault: the properties it
    /// maps onto and the value list items its value terms stand for.
    /// </summary>
    public class MetadataSuggestionProcessedDeclaration
    {
        /// <summary>
        /// Gets or sets the advanced settings of the declaration.
        /// </summary>
        public RemoteHandle<AdvancedSettings> AdvancedSettings { get; set; }

        /// <summary>
        /// Resolves the property definitions the declaration maps onto.
        /// </summary>
        public void PopulateProperties(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            throw new NotImplementedException("Mapping suggestions onto property definitions: issue 8.");
        }

        /// <summary>
        /// Resolves the value list items that the declaration's value terms stand for.
        /// </summary>
        public void PopulateValueTermMappings(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            throw new NotImplementedException("Mapping value terms onto value list items: issue 8.");
        }
    }
}
