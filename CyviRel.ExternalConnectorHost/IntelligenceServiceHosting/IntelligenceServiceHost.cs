using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.AtomicIntelligenceProvider;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.TerminologyProviderHosting;
using CyviRelAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutomaticMetadataRequest = CyviRel.Common.Types.AutomaticMetadataRequest;
using PropertyValue = CyviRel.Common.Types.PropertyValue;
using PropertyValueSuggestion = CyviRel.Common.Types.PropertyValueSuggestion;
using TypedValue = CyviRel.Common.Types.TypedValue;
using PropertyDef = CyviRel.Common.Types.PropertyDef;
using StringCollection = CyviRel.Common.Types.StringCollection;
using Vault = CyviRelAPI.Vault;
using ObjVer = CyviRelAPI.ObjVer;
using PropertyValues = CyviRelAPI.PropertyValues;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
	/// <summary>
	/// Hosts provider ("FlexEngines") for intelligence services, such as 
	/// classifier and metadata extractor. Operates within a single application domain.
	/// </summary>
	public sealed class IntelligenceServiceHost : MarshalByRefObject, IServiceHost, IDisposable
	{
		/// <summary>
		/// Determines whether a service is recognizable by this host.
		/// </summary>
		/// <param name="service"></param>
		/// <returns></returns>
		internal static bool IsRecognizableService(IService service)
		{
			return service is IIntelligenceService;
		}

		/// <summary>
		/// Provides access to the host app
		/// </summary>
		public IServerVaultDataAccess ServerVaultDataAccess => ApplicationHost.ServerVaultDataAccess;

		/// <summary>
		/// Our connection to the server
		/// </summary>
		public IServerAccess ServerAccess { get; private set; }

		/// <summary>
		/// The application host that we're attached to.
		/// </summary>
		public ApplicationHost ApplicationHost { get; }

		/// <summary>
		/// Access to domain stuff
		/// </summary>
		private IRemoteDomainMap domainMap;

		/// <summary>
		/// True if there's at least one provider that is enabled
		/// </summary>
		public bool HasActiveProviders { get; private set; } = false;

		/// <summary>
		/// Sync access to intelligence providers
		/// (recursive: a failed creation is reported under the write lock through
		/// GetIntelligenceProviderFullNameAndId, which takes the read lock).
		/// </summary>
		private System.Threading.ReaderWriterLockSlim intelligenceProvidersRwLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// The collection of intelligence providers that are being hosted.
		/// </summary>
		private List<IntelligenceProviderWithProcessedDeclaration> intelligenceProviders = new List<IntelligenceProviderWithProcessedDeclaration>();

		/// <summary>
		/// The collection of intelligence provider services that are being hosted.
		/// </summary>
		private List<RemoteHandle<IIntelligenceService>> services = new List<RemoteHandle<IIntelligenceService>>();

		/// <summary>
		/// Construct the host
		/// </summary>
		/// <param name="applicationHost"></param>
		public IntelligenceServiceHost(ApplicationHost applicationHost)
		{
			this.ApplicationHost = applicationHost;
		}

		/// <summary>
		/// Start the service host.
		/// </summary>
		/// <param name="adminVault">The vault used when creating the providers.</param>
		/// <param name="domainMap">Access to the domain stuff</param>
		/// <param name="serverAccess">Access to server services.</param>
		/// <param name="appInfoWithserviceHandles">The services to host with their applications.</param>
		public void Start(Vault adminVault, IRemoteDomainMap domainMap, IServerAccess serverAccess,
			IEnumerable<Tuple<VaultApplicationInfo, RemoteHandle<IService>>> appInfoWithserviceHandles)
		{
			var intelligenceServiceInfos =
				new List<Tuple<VaultApplicationInfo, RemoteHandle<IService>>>();
			foreach (var item in appInfoWithserviceHandles)
			{
				if (item.Item2.Value is IIntelligenceService)
				{
					intelligenceServiceInfos.Add(item);
				}
			}

			//// Cache our stuff
			this.ServerAccess = serverAccess;
			this.domainMap = domainMap;
			//// Create providers of any existing services.
			foreach (var service in intelligenceServiceInfos)
			{
				this.CreateProvidersFromService(adminVault, service.Item2, service.Item1);
			}
		}

		/// <summary>
		/// Create providers from the given service and cache results.
		/// </summary>
		public void CreateProvidersFromService(
			Vault adminVault,
			RemoteHandle<IService> service,
			VaultApplicationInfo appInfo)
		{
			var intelligenceService = service.Value as IIntelligenceService;

			// If not an intelligence service, don't bother.
			if (intelligenceService == null)
			{
				return;
			}

			using (this.intelligenceProvidersRwLock.Write())
			{
				this.services.Add(RemoteHandle.Wrap(intelligenceService, service.RemoteDomain));
				//// Populate the provider cache based on the service.
				foreach (var providerName in intelligenceService.GetConfiguredInstances())
				{
					// Each configured instance is created in its own try block so one failing
					// provider is reported and skipped without stopping the rest.
					try
					{
						var operationContext = new OperationContext
						{
							TransactionVault = adminVault
						};

						// Skip providers that are not enabled.
						if (!intelligenceService.IsProviderEnabled(operationContext, providerName))
						{
							// Disabled providers are never created or listed, so they cannot be
							// queried later.
							continue;
						}

						var remoteProvider = new RemoteHandle<IIntelligenceProvider>(
							intelligenceService.CreateProvider(operationContext, providerName),
							service.RemoteDomain);
						var intelligenceProviderInfo = new IntelligenceProviderWithProcessedDeclaration(
							providerName,
							appInfo,
							RemoteHandle.Wrap(intelligenceService, service.RemoteDomain),
							remoteProvider,
							service.RemoteDomain);

						// Resolve declaration into cache format that will be used when making requests
						intelligenceProviderInfo.Populate(this.ServerVaultDataAccess, remoteProvider.Value.Declaration);

						//// Okay add it to the list
						this.intelligenceProviders.Add(intelligenceProviderInfo);
					}
					catch (Exception e)
					{
						this.ApplicationHost.ErrorReporter
							.ReportError(this.GetIntelligenceProviderFullNameAndId(providerName),
							e);
					}
				}

				// Recomputed under the write lock so the flag matches the list that was just
				// changed.
				this.SetHasActiveProviders();
			}
		}

		/// <summary>
		/// Call this before <see cref="Stop"/> to prepare for stopping this host.
		/// </summary>
		public void PrepareToStop()
		{
		}

		/// <summary>
		/// Stop the service host.
		/// </summary>
		public void Stop(Vault permanentVault)
		{
			using (this.intelligenceProvidersRwLock.Write())
			{
				//// Dispose all providers
				foreach (var intelligenceProvider in this.intelligenceProviders)
				{
					// If we have a provider handle, then dispose it.
					var disposableProvider =
						intelligenceProvider.Provider as IDisposable;
					if (disposableProvider != null)
					{
						try
						{
							disposableProvider.Dispose();
						}
						catch
						{
						}
					}
				}

				// Clean up declarations from the permanent vault
				string namedValueScope = "CyviRel.Configuration.ProviderDomains";
				// All named configuration values under this scope are removed from the permanent
				// vault on every stop.
				var namedValues = permanentVault.NamedValueStorageOperations
					.GetNamedValues(MFNamedValueType.MFConfigurationValue, namedValueScope);
				permanentVault.NamedValueStorageOperations.RemoveNamedValues(
					MFNamedValueType.MFConfigurationValue, namedValueScope, namedValues.Names);

				// clear collections
				this.intelligenceProviders.Clear();
				this.HasActiveProviders = false;
			}
		}

		/// <summary>
		/// Implements the GetAutomaticMetadata web method.
		/// </summary>
		public AutomaticMetadataResult GetAutomaticMetadataForFiles(
			Vault vault, CallInformation callinfo, AutomaticMetadataRequest request, ObjVer existingObjectVersion, PropertyValues existingPropertyValues, StringCollection files)
		{
			using (this.ApplicationHost.ApplicationLock.Read())
			{
				// Just return empty result in case we don't have providers.
				if (this.intelligenceProviders.Count == 0)
				{
					return new AutomaticMetadataResult();
				}

				// the file contents made available to the providers
				var contentSources = new FileContentSourceCollection();

				// files
				if (files != null && files.Any())
				{
					foreach (var file in files)
					{
						contentSources.Add(new FileContentSourceOnDisk(this.ServerAccess, file));
					}
				}

				var providerRequest = new HostMetadataRequest(
					existingPropertyValues,
					contentSources,
					request.ObjectType,
					existingObjectVersion,
					request.CustomData);

				// try to generate the predictions
				var propertyValueSuggestionsTS = new ConcurrentBag<PropertyValueSuggestion>();
				using (this.intelligenceProvidersRwLock.Read())
				{
					// Parallel.ForEach runs inside a separate task so the caller can stop waiting
					// after the timeout; a direct Parallel.ForEach call would block until every
					// provider finished.
					var task = Task.Factory.StartNew(() =>
					{
						Parallel.ForEach(
						this.intelligenceProviders,

						// each provider with its declaration
						providerInstance =>
						{
							// get property suggestions for files with a single provider
							var localPropertyValueSuggestions = this.GetAutomaticMetadataForFilesForSingleProvider(providerInstance, vault, callinfo, request, providerRequest);

							// append the results to the common resulting propertyValueSuggestions
							foreach (var suggestion in localPropertyValueSuggestions)
							{
								// Results go into a ConcurrentBag because providers run on several
								// threads at once; the order in which suggestions arrive is
								// therefore not fixed.
								propertyValueSuggestionsTS.Add(suggestion);
							}
						});
					});
					// Wait limit is the largest provider TimeoutSeconds plus one second. Example:
					// timeouts 10, 30 and 5 give a 31 second wait. The wait result is ignored, so
					// on timeout only suggestions already added to the bag are returned while
					// slower providers keep running in the background.
					var maxProviderTimeout = this.intelligenceProviders.Select(p => p.ProcessedDeclaration.TimeoutSeconds).Max() + 1;
					task.Wait(TimeSpan.FromSeconds(maxProviderTimeout));
				}

				// Build result
				var result = new AutomaticMetadataResult();

				// Return the results from all providers
				foreach (var suggestion in propertyValueSuggestionsTS)
				{
					result.PropertyValueSuggestions.Add(suggestion);
				}

				this.PostProcessPropertyValueSuggestions(result);

				return result;
			}
		}

		/// <summary>
		/// Get automatic metadata for a files with a single provider
		/// </summary>
		private IList<PropertyValueSuggestion> GetAutomaticMetadataForFilesForSingleProvider(
			IntelligenceProviderWithProcessedDeclaration providerInstance,
			Vault vault,
			CallInformation callinfo,
			AutomaticMetadataRequest request,
			MetadataRequest providerRequest)
		{
			var propertyValueSuggestions = new List<PropertyValueSuggestion>();

			// check exclusions
			if (!this.IsTargetProvider(providerInstance.Provider.Value, request))
			{
				return propertyValueSuggestions;
			}
			if (!providerInstance.Provider.Value.Declaration.Enabled)
			{
				return propertyValueSuggestions;
			}
			if (!providerInstance.Provider.Value.Declaration.Suggestions.Any())
			{
				return propertyValueSuggestions;
			}

			try
			{
				// Setup context
				var operationContext = new OperationContext
				{
					TransactionVault = vault
				};

				// Try to analyze it using the provider
				var metadataResult = providerInstance.Provider.Value.ExtractMetadata(operationContext, providerRequest);

				var filteredSuggestions = new List<MetadataSuggestion>();
				foreach (var typeGroups in metadataResult.Suggestions
					.GroupBy(s => s.Type))
				{
					// Return a maximum number of results, if we were instructed to cap them on this process
					filteredSuggestions.AddRange(typeGroups
						.OrderByDescending(s => s.Confidence)
						.Take((int)providerInstance.ProcessedDeclaration.MaxNumberOfSuggestionsPerTerm)
						.ToList());
				}

				// The mapping class to do the actual heavy lifting in case we have to map any
				// other than string properties.
				var mapper = new IntelligenceServiceResultMapper(providerInstance, this);

				// create the diagnostics entry
				var diagnosticsString = "";

				// foreach suggestion of the result
				foreach (var metadataSuggestion in filteredSuggestions)
				{
					var suggestionDisplayValue = "";

					// Handle text values.
					if (metadataSuggestion is TextValueMetadataSuggestion)
					{
						suggestionDisplayValue = ((TextValueMetadataSuggestion)metadataSuggestion).DisplayValue.Trim();
					}
					else if (metadataSuggestion is VaultReferenceMetadataSuggestion)
					{
						VaultReferenceMetadataSuggestion vrs = (VaultReferenceMetadataSuggestion)metadataSuggestion;
						suggestionDisplayValue = string.Format("Type: {0}, Id: {1}", vrs.ObjId.Type, vrs.ObjId.ID);
					}

					// map the semantic suggestions to a set of target property values
					var mappedSuggestions =
						mapper.MapToPropertyValueSuggestions(callinfo, metadataSuggestion, request.ObjectType, request.PropertyValues);

					foreach (PropertyValueSuggestion fv in mappedSuggestions)
					{
						propertyValueSuggestions.Add(fv);
					}

					// if the diagnostics provider DefId is non-null, then diagnostics are optionally enabled in the declaration, and should write the diag parseddocument to a stringproperty
					if (providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId != null)
					{
						// only write diag entries for non-metadata mappings, e.g. only for the properties on the original semantic metadata suggestion and not for the resulting mapped suggestions

						// first append the ParsedDocument property value diagnostics
						diagnosticsString += string.Format("{0}: {1} ", metadataSuggestion.Type, suggestionDisplayValue) + string.Format("({0:F2})\n", metadataSuggestion.Confidence);

						// then all the mapped values (do this mapping on the diag parsedDocument only, to take advantage of the mapping result dataobject)
						foreach (PropertyValueSuggestion fv in mappedSuggestions)
						{
							// default display value if no propertydef cannot be found is <empty>
							string targetPropertyDefName = "<empty>";
							// Falls back to "<empty>" when the property definition lookup yields
							// null.
							PropertyDef pd = ServerVaultDataAccess.PropertyDefs[fv.PropertyDef];
							if (pd != null)
							{
								targetPropertyDefName = pd.Name;
							}

							// should we use a create new value parameter?
							string createNewParamString = (fv.CreatesNewValue ? "*" : "");
							diagnosticsString += string.Format(" --> {0}: {1}{2} ", targetPropertyDefName, fv.DisplayValue, createNewParamString) + string.Format("({0:F2})\n", fv.Quality);
						}

						// finally, space between the suggestions
						diagnosticsString += "\n";
					}
				}

				// if the output property def id is non-null, create a diag item suggestion
				if (providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId != null)
				{
					// Create a suggestion holding the diagnostics text.
					var diagValue = new TypedValue(DataType.MultiLineText, diagnosticsString);

					// The diagnostics suggestion gets full quality 1 so it survives the
					// best-quality pick and sorts to the top.
					var diagFv = new PropertyValueSuggestion(
						diagnosticsString,
						new PropertyValue(providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId.Value, diagValue),
						1f,
						false);

					propertyValueSuggestions.Add(diagFv);
				}
			}
			catch (Exception ex)
			{
				this.ApplicationHost.ErrorReporter
					.ReportError(providerInstance.FullNameAndId, ex);

				this.ApplicationHost.ErrorReporter.ReportWarning(providerInstance.FullNameAndId,
					"Unexpected failure in processing the metadata " +
					$" suggestions from '{providerInstance.Provider.Value.Name}' " +
					$"for user '{callinfo.UserID}'");
			}

			return propertyValueSuggestions;
		}

		public IEnumerable<CyviRel.Extensibility.Terminologies.Term> GetSupportedTerms(
			IOperationContext operationContext, string providerName, string baseTerm, TermRelationFlags flags)
		{
			List<CyviRel.Extensibility.Terminologies.Term> terms = new List<CyviRel.Extensibility.Terminologies.Term>();

			// The first service whose configured instances contain the name is used; the services
			// list is read under the providers' read lock, as it is changed under the write lock.
			RemoteHandle<IIntelligenceService> relevantService;
			using (this.intelligenceProvidersRwLock.Read())
			{
				relevantService = this.services.Find(o => o.Value.GetConfiguredInstances().Contains(providerName));
			}

			if (relevantService != null)
			{
				var terminology = relevantService.Value.GetTerminology(operationContext, providerName);

				if (terminology != null)
				{
					// A missing service, terminology or thesaurus gives an empty term list rather
					// than an error.
					var thesaurus = terminology.Thesaurus;
					if (thesaurus != null)
					{
						terms = TermHelper.GetTerms(baseTerm, flags, thesaurus);
					}
				}
			}

			return terms;
		}

		/// <summary>
		/// Determine whether there are any enabled providers.
		/// </summary>
		private void SetHasActiveProviders()
		{
			var hasActiveProviders = false;
			foreach (var provider in this.intelligenceProviders)
			{
				if (provider.Provider.Value.Declaration.Enabled)
				{
					hasActiveProviders = true;
					break;
				}
			}

			this.HasActiveProviders = hasActiveProviders;
		}

		/// <summary> 
		/// Finalize the results. 
		/// 1) Merge the same property values to form one with higher confidence. 
		/// 2) Return property values with the highest quality / confidence.
		/// </summary> 
		private void PostProcessPropertyValueSuggestions(AutomaticMetadataResult result)
		{
			// Lookup suggestions are grouped apart from other types because a lookup group is only
			// kept when all its members agree on the same typed value. Non-lookup groups always
			// keep their best-quality member.
			IEnumerable<IGrouping<GroupingKey, PropertyValueSuggestion>> lookupGroupings =
				result.PropertyValueSuggestions.Where(x => x.Value.DataType == DataType.Lookup).GroupBy(x => new GroupingKey(x.Value, x.PropertyDef, x.DisplayValue));
			IEnumerable<IGrouping<GroupingKey, PropertyValueSuggestion>> otherGroupings =
				result.PropertyValueSuggestions.Where(x => x.Value.DataType != DataType.Lookup).GroupBy(x => new GroupingKey(x.Value, x.PropertyDef, x.DisplayValue));

			result.PropertyValueSuggestions = new PropertyValueSuggestionCollection();
			// Add only those providing the best quality for the same propertyDef and value.
			foreach (IGrouping<GroupingKey, PropertyValueSuggestion> enumGrouping in otherGroupings)
			{
				result.PropertyValueSuggestions.Add(enumGrouping.OrderByDescending(i => i.Quality).FirstOrDefault());
			}

			foreach (var mixedGrouping in lookupGroupings)
			{
				// A lookup group of one is kept as is. In a larger group whose members carry
				// differing lookup values, the whole group is dropped rather than picking one.
				if (mixedGrouping.Count() == 1)
				{
					result.PropertyValueSuggestions.Add(mixedGrouping.FirstOrDefault());
				}
				else if (mixedGrouping.Count() > 1)
				{
					// First check if the lookup results share the same value --> then we can use the highest confidence
					if (mixedGrouping.GroupBy(g => g.Value).Count() == 1)
					{
						result.PropertyValueSuggestions.Add(
							mixedGrouping.OrderByDescending(i => i.Quality).FirstOrDefault());
					}
				}
			}

			// sort the obtained list based on confidence --> quality so the engines with the most probability are on
			// top of the list
			result.PropertyValueSuggestions =
				new PropertyValueSuggestionCollection(
					result.PropertyValueSuggestions.OrderByDescending(x => x.Quality).ToList());
		}

		/// <summary>
		/// temporary grouping class to provide equality/comparer for the value, propertyDef AND displayValue
		/// </summary>
		private class GroupingKey
		{
			public GroupingKey(TypedValue value, int propertyDef, string displayValue)
			{
				Value = value;
				PropertyDef = propertyDef;
				DisplayValue = displayValue;
			}

			private TypedValue Value { get; set; }

			private int PropertyDef { get; set; }

			private string DisplayValue { get; set; }

			public override bool Equals(object obj)
			{
				if (this == obj)
				{
					return true;
				}

				var other = obj as GroupingKey;
				if (other == null)
				{
					return false;
				}

				return this.GetComparisonKey().Equals(other.GetComparisonKey());
			}

			public override int GetHashCode()
			{
				return this.GetComparisonKey().GetHashCode();
			}

			private Tuple<TypedValue, int, string> GetComparisonKey()
			{
				// Display values compare case-insensitively through ToLower.
				var lowerCaseDisplayValue = DisplayValue?.ToLower();
				if (this.Value == null)
				{
					return new Tuple<TypedValue, int, string>(null, PropertyDef, lowerCaseDisplayValue);
				}

				TypedValue normalizedValue;
				switch (this.Value.DataType)
				{
					// Lookups are compared by their lookup name as text, so two different lookup
					// items with the same name fall into one group.
					case DataType.Lookup:
						// Convert a lookup property to 
						// a same data type text format for comparison 
						normalizedValue = new TypedValue(
							DataType.Text,
							this.Value.Value.Lookup.Name);
						break;
					case DataType.Text:
					case DataType.MultiLineText:
						// Text and multi-line text compare case-insensitively; the data type is
						// kept so text and multi-line text with the same words stay separate.
						normalizedValue = new TypedValue(
							this.Value.DataType,
							this.Value.Value == null ? null : this.Value.Value.Text?.ToLower());
						break;
					default:
						// Value remains the same
						normalizedValue = this.Value;
						break;
				}

				return new Tuple<TypedValue, int, string>(normalizedValue, PropertyDef, lowerCaseDisplayValue);
			}
		}

		/// <summary>
		/// Check whether the given providerInstance is one of the targeted intelligence providers
		/// </summary>
		/// <param name="providerInstance">providerInstance instance</param>
		/// <param name="request">the client request</param>
		/// <returns></returns>
		private bool IsTargetProvider(IIntelligenceProvider providerInstance, AutomaticMetadataRequest request)
		{
			// did the client request a specific set of providers
			if (request.IntelligenceServices == null || request.IntelligenceServices.Count == 0)
			{
				// no subset specified, return all (or first)
				return true;
			}

			// if target list is specified, check whether the name of the suggestion is in the target requestet providers list
			foreach (var includedName in request.IntelligenceServices)
			{
				if (includedName == providerInstance.Name)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Get the AI provider full nme plus Id by provider name
		/// </summary>
		/// <param name="id">The id part OR the full name+Id string -- to be replaced with full name+id or full name+id</param>
		/// <returns>Given parameter id OR full name+Id string</returns>
		public string GetIntelligenceProviderFullNameAndId(string id)
		{
			using (this.intelligenceProvidersRwLock.Read())
			{
				// Returns the matching provider's FullNameAndId, or the given string unchanged
				// when no provider matches.
				var intelligenceProvider = this.intelligenceProviders.FirstOrDefault(o => o.InstanceId == id || o.FullNameAndId == id);
				if (intelligenceProvider != null)
				{
					return intelligenceProvider.FullNameAndId;
				}
			}

			return id;
		}

		public void InvalidateProvider(VaultApplicationInfo appInfo, IOperationContext operationContext, IIntelligenceService service, Guid applicationGuid, string providerId, bool recreate)
		{
			using (this.intelligenceProvidersRwLock.Write())
			{
				// Check if the service is already existing in providers and dispose it in that
				// case.
				var provider = this.intelligenceProviders.FirstOrDefault(o => o.InstanceId == providerId);
				// A new list is assigned instead of removing in place; readers never see a partly
				// changed list because this runs under the write lock.
				this.intelligenceProviders = this.intelligenceProviders.Where(o => o.InstanceId != providerId).ToList();
				(provider?.Provider?.Value as IDisposable)?.Dispose();

				// Create a fresh instance of the provider if so requested and it's supposed to be
				// enabled at this time.
				if (recreate && service.IsProviderEnabled(operationContext, providerId))
				{
					// Create a fresh instance of the provider.
					var remoteDomain = this.domainMap.GetRemoteDomainByApplicationGuid(applicationGuid);
					// Fails before creating anything if no domain is mapped to the application.
					if (remoteDomain == null) throw new ArgumentNullException("domain");
					var remoteProvider = RemoteHandle.Wrap(
						service.CreateProvider(operationContext, providerId), remoteDomain);
					var intelligenceProviderInfo = new IntelligenceProviderWithProcessedDeclaration(
						providerId,
						appInfo,
						RemoteHandle.Wrap(service, remoteDomain),
						remoteProvider,
						remoteDomain);

					// Populate and add the provider to the list.
					intelligenceProviderInfo.Populate(this.ServerVaultDataAccess, remoteProvider.Value.Declaration);
					this.intelligenceProviders.Add(intelligenceProviderInfo);
				}

				SetHasActiveProviders();
			}
		}

		public IAtomicIntelligenceProvider GetAtomicIntelligenceProvider(string name)
		{
			using (this.intelligenceProvidersRwLock.Read())
			{
				foreach (var provider in this.intelligenceProviders)
				{
					// Only providers that implement the atomic interface are matched, by exact
					// name; null when none match.
					if (provider.Provider.Value is IAtomicIntelligenceProvider && ((IAtomicIntelligenceProvider)provider.Provider.Value).NameAsAtomicProvider.Equals(name))
					{
						return (IAtomicIntelligenceProvider)provider.Provider.Value;
					}
				}
			}
			return null;
		}

		#region IDisposable Support

		private bool disposedValue = false;

		private void Dispose(bool disposing)
		{
			if (!this.disposedValue)
			{
				// Disposing only sets the flag; providers are released by Stop, not here.
				this.disposedValue = true;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
		}
		#endregion
	}
}
