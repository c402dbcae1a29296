// Stand-in for CyviRel.Common.FlaggedFeatures, the server's feature switches.
using System;
using System.Runtime.InteropServices;

namespace CyviRel.Common.FlaggedFeatures
{
    /// <summary>
    /// Server feature switches; each is off until the server turns it on.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// Read in the applications' domains too (through the host's capabilities), so it is kept
        /// in the process environment, which every domain shares.
        /// </summary>
        public static bool TypedMetadataSuggestions
        {
            get { return Environment.GetEnvironmentVariable("CYVIREL_FEATURE_TYPEDMETADATASUGGESTIONS") == "1"; }
            set { Environment.SetEnvironmentVariable("CYVIREL_FEATURE_TYPEDMETADATASUGGESTIONS", value ? "1" : null); }
        }

        public static bool ObjectIndexerVaultApp { get; set; }
    }

    public static class FlaggedFeatureModule
    {
        /// <summary>
        /// The architecture the server binaries run as, e.g. "X64".
        /// </summary>
        public static string GetServerBinaryExecutionMode()
        {
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }
}
