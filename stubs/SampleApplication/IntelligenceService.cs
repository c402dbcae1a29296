// Stand-in for a third-party vault application's intelligence service: its instances come from its settings.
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
    /// hold the configured instances under "Instances", each with its own settings; "Enabled":
    /// false disables one. It creates no providers yet.
    /// </summary>
    public class IntelligenceService : SampleService, IIntelligenceService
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
            return settings != null && ((bool?)settings["Enabled"] ?? true);
        }

        public IIntelligenceProvider CreateProvider(IOperationContext operationContext, string instance)
        {
            throw new NotSupportedException("The sample intelligence service has no providers.");
        }

        public ITerminology GetTerminology(IOperationContext operationContext, string instance)
        {
            throw new NotSupportedException("The sample intelligence service has no terminology.");
        }
    }
}
