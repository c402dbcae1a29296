using CyviRel.Common.Types;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// Maps the suggestions of one provider onto property value suggestions of the vault,
    /// through the provider's processed declaration.
    /// </summary>
    public class IntelligenceServiceResultMapper
    {
        private readonly IntelligenceProviderWithProcessedDeclaration provider;

        public IntelligenceServiceResultMapper(IntelligenceProviderWithProcessedDeclaration provider, IntelligenceServiceHost host)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Gets the property value suggestions for one suggestion of the provider: one per
        /// declaration of its term whose property the object type may have. A text property gets
        /// the text; a lookup property every list item of that name (or of that object), or a new
        /// item when no item has the name.
        /// </summary>
        public IEnumerable<PropertyValueSuggestion> MapToPropertyValueSuggestions(CallInformation callInformation, MetadataSuggestion suggestion, int objectType, PropertyValueCollection existingPropertyValues)
        {
            var suggestions = new List<PropertyValueSuggestion>();
            List<MetadataSuggestionProcessedDeclaration> declarations;
            if (suggestion.Type == null || !this.provider.ProcessedDeclaration.TypeTermMap.TryGetValue(suggestion.Type, out declarations))
            {
                return suggestions;
            }
            float quality = (float)suggestion.Confidence;
            string text = (suggestion as TextValueMetadataSuggestion)?.DisplayValue?.Trim();
            ObjID reference = (suggestion as VaultReferenceMetadataSuggestion)?.ObjId;
            foreach (var declaration in declarations)
            {
                PropertyDef propertyDef = declaration.Property;
                if (propertyDef == null || !(propertyDef.AllowForAllObjectTypes || propertyDef.AllowedObjectType == objectType))
                {
                    continue;
                }
                if (propertyDef.Datatype != DataType.Lookup)
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        suggestions.Add(new PropertyValueSuggestion(text, new PropertyValue(propertyDef.ID, new TypedValue(propertyDef.Datatype, text)), quality, false));
                    }
                    continue;
                }
                List<Lookup> items;
                if (reference != null)
                {
                    items = declaration.ValueTermMappings.Values.SelectMany(i => i).Where(i => i.ObjID.Type == reference.Type && i.ObjID.ID == reference.ID).ToList();
                }
                else if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                else if (!declaration.ValueTermMappings.TryGetValue(text, out items))
                {
                    var newItem = new Lookup { Name = text };
                    newItem.ObjID.Type = propertyDef.ValueList;
                    suggestions.Add(new PropertyValueSuggestion(text, new PropertyValue(propertyDef.ID, new TypedValue(DataType.Lookup, newItem)), quality, true));
                    continue;
                }
                suggestions.AddRange(items.Select(i => new PropertyValueSuggestion(i.Name, new PropertyValue(propertyDef.ID, new TypedValue(DataType.Lookup, i)), quality, false)));
            }
            return suggestions;
        }
    }
}
