using CyviRel.Common.Types;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System;
using System.Collections.Generic;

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
        /// Gets the property definition the suggestions map onto; null if the vault has none.
        /// </summary>
        public PropertyDef Property { get; private set; }

        /// <summary>
        /// Gets the items of the property's value list by name (case-insensitive); a name may
        /// stand for several items.
        /// </summary>
        public Dictionary<string, List<Lookup>> ValueTermMappings { get; } = new Dictionary<string, List<Lookup>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the property definitions the declaration maps onto: the declared property, or
        /// the default property of the declared object type.
        /// </summary>
        public void PopulateProperties(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            int? propertyDefId = suggestion.Mode == TermMode.Object
                ? serverVaultDataAccess.GetObjectType(suggestion.TypeId.Value)?.DefaultPropertyDef
                : suggestion.PropertyDefId;
            this.Property = propertyDefId == null ? null : serverVaultDataAccess.PropertyDefs[propertyDefId.Value];
        }

        /// <summary>
        /// Resolves the value list items that the declaration's value terms stand for.
        /// </summary>
        public void PopulateValueTermMappings(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            if (this.Property?.Datatype != DataType.Lookup)
            {
                return;
            }
            foreach (var item in serverVaultDataAccess.GetValueListItems(this.Property.ValueList))
            {
                List<Lookup> items;
                if (!this.ValueTermMappings.TryGetValue(item.Name, out items))
                {
                    this.ValueTermMappings[item.Name] = items = new List<Lookup>();
                }
                items.Add(item);
            }
        }
    }
}
