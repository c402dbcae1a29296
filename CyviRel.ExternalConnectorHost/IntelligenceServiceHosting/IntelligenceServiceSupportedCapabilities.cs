/*
 * Reports to extensions which intelligence service features the host supports, based on a server
 * feature flag.
 */
using CyviRel.Common.FlaggedFeatures;
using CyviRel.Extensibility.Common.ServerCapabilities;
using System;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    [Serializable]
    public class IntelligenceServiceSupportedCapabilities : IntelligenceServiceCapabilities
    {
        public override bool HostAcceptsTypedValueSuggestions
        {
            get
            {
                // Read on each access, not cached.
                return Server.TypedMetadataSuggestions;
            }
        }
    }
}
