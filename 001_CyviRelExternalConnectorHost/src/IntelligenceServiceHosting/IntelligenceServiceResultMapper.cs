using CyviRel.Common.Types;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// Maps the suggestions of one provider onto property value suggestions of the vault,
    /// through the provider's processed declaration.
    /// </summary>
    public class IntelligenceServiceResultMapper
    {
        private readonly IntelligenceProviderWithProcessedDeclaration provider;
        private readonly IntelligenceServiceHost host;

        public IntelligenceServiceResultMapper(IntelligenceProviderWithProcessedDeclaration provider, IntelligenceServiceHost host)
        {
            this.provider = provider;
            this.host = host;
        }

        /// <summary>
        /// Gets the property value suggestions for one suggestion of the provider.
        /// </summary>
        public IEnumerable<PropertyValueSuggestion> MapToPropertyValueSuggestions(CallInformation callInformation, MetadataSuggestion suggestion, int objectType, PropertyValueCollection existingPropertyValues)
        {
            throw new NotImplementedException("Mapping suggestions onto property values: issue 8.");
        }
    }
}
