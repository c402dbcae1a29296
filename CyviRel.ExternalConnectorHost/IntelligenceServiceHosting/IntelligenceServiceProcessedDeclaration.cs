/*
 * Turns an intelligence service declaration into a lookup from term to processed metadata
 * suggestions. Each entry holds its advanced settings wrapped as a remote handle for the given
 * domain, plus its resolved properties and value mappings. Populate adds to the existing map, so a
 * term declared by several suggestions keeps all of them in order, and calling it twice appends
 * again. The timeout and the per-term limit are copied only after the loop finishes.
 */
using System.Collections.Generic;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.IntelligenceServices;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    public class IntelligenceServiceProcessedDeclaration
    {
		public Dictionary<string, List<MetadataSuggestionProcessedDeclaration>> TypeTermMap { get; internal set; } = new Dictionary<string, List<MetadataSuggestionProcessedDeclaration>>();
		public uint MaxNumberOfSuggestionsPerTerm { get; internal set; } = 10;
        public uint TimeoutSeconds { get; internal set; }
		public void Populate(IServerVaultDataAccess serverVaultDataAccess, IntelligenceServiceDeclaration declaration, RemoteDomain domain)
		{
			foreach (MetadataSuggestionDeclaration suggestion in declaration.Suggestions)
			{
				// Several kinds of suggestion are skipped silently: null suggestions, object
				// suggestions without a type id, property value suggestions without a property
				// definition id, and suggestions with an empty term. Other modes need neither id.
				if (suggestion != null)
				{
					// Catch defensive programming mistakes.
					//
					if (suggestion.Mode == CyviRel.Extensibility.Terminologies.TermMode.Object)
					{
						if (suggestion.TypeId == null)
							continue;	
					}
					else if (suggestion.Mode == CyviRel.Extensibility.Terminologies.TermMode.PropertyValue)
					{
						if (suggestion.PropertyDefId == null)
							continue;
					}
					string term = suggestion.Term;
					if (!string.IsNullOrEmpty(term))
					{
						var processedDeclaration = new MetadataSuggestionProcessedDeclaration();

						processedDeclaration.AdvancedSettings = RemoteHandle.Wrap(suggestion.AdvancedSettings, domain);

						// Throwing here aborts the whole Populate. Suggestions already added stay
						// in the map, and the timeout and limit keep their earlier values.
						if (processedDeclaration.AdvancedSettings == null)
                        {
                            throw new System.ApplicationException("Missing 'suggestion.AdvancedSettings'.");
                        }

						processedDeclaration.PopulateProperties(serverVaultDataAccess, suggestion);

						processedDeclaration.PopulateValueTermMappings(serverVaultDataAccess, suggestion);
						
						List<MetadataSuggestionProcessedDeclaration> termList;
						if (!TypeTermMap.TryGetValue(term, out termList))
						{
							termList = new List<MetadataSuggestionProcessedDeclaration>();
							TypeTermMap[term] = termList;
						}
						termList.Add(processedDeclaration);
					}
				}
			}

            TimeoutSeconds = declaration.TimeoutInSeconds;
            MaxNumberOfSuggestionsPerTerm = declaration.MaxNumberOfSuggestionsPerTerm;
        }
    }
}
