// Stand-in for CyviRel.Common.FlaggedFeatures, the server's feature switches.
using System.Runtime.InteropServices;

namespace CyviRel.Common.FlaggedFeatures
{
    /// <summary>
    /// Server feature switches; each is off until the server turns it on.
    /// </summary>
    public static class Server
    {
        public static bool TypedMetadataSuggestions { get; set; }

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
