// Stand-in for a third-party vault application's intelligence service: its instances and thesaurus come from its settings.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// An intelligence service; the host needs the metadata-layer licence to use it. Its settings
    /// hold the configured instances under "Instances", each the settings of its provider
    /// ("Enabled": true enables one), and the terms of its thesaurus under "Thesaurus". Its
    /// extension methods call the server's intelligence operations for one of its instances.
    /// </summary>
    public class IntelligenceService : SampleService, IIntelligenceService, IExtensionMethodTarget
    {
        public IntelligenceService(SampleVaultApplication application, JObject settings)
            : base(application, settings)
        {
        }

        public IEnumerable<string> GetConfiguredInstances()
        {
            return ((JObject)this.Settings["Instances"] ?? new JObject()).Properties().Select(p => p.Name).ToList();
        }

        public bool IsProviderEnabled(IOperationContext operationContext, string instance)
        {
            var settings = (JObject)this.Settings["Instances"]?[instance];
            return settings != null && (bool?)settings["Enabled"] == true;
        }

        public IIntelligenceProvider CreateProvider(IOperationContext operationContext, string instance)
        {
            return new IntelligenceProvider(instance, (JObject)this.Settings["Instances"][instance], this.GetThesaurus());
        }

        public ITerminology GetTerminology(IOperationContext operationContext, string instance)
        {
            return this.GetThesaurus();
        }

        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            return this.GetConfiguredInstances().Contains(instance);
        }

        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            IServerAccess server = this.Application.Context.ServerAccess;
            switch (method)
            {
                case "terms":
                    return this.GetTerms(operationContext, instance, input);
                case "atomic":
                    // NAME: the provider's name and the terms it suggests values for
                    var atomic = server.IntelligenceServices.GetAtomicIntelligenceProvider(input);
                    return atomic == null ? "none" : atomic.NameAsAtomicProvider + ": " + string.Join(", ", ((IIntelligenceProvider)atomic).Declaration.Suggestions.Select(s => s.Term));
                case "invalidate":
                    // RECREATE: true or false
                    server.IntelligenceServices.InvalidateIntelligenceProvider(operationContext, this, instance, bool.Parse(input));
                    return "invalidated";
                case "capabilities":
                    return string.Format("typed value suggestions {0}, repository connector capabilities {1}",
                        server.Capabilities.IntelligenceServices.HostAcceptsTypedValueSuggestions, server.Capabilities.RepositoryConnectors != null);
                default:
                    throw new ArgumentException("No extension method " + method);
            }
        }

        private SampleThesaurus GetThesaurus()
        {
            return new SampleThesaurus((JObject)this.Settings["Thesaurus"] ?? new JObject());
        }
    }
}
