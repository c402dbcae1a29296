// Stand-in for the document server's application definitions: one application.json per application folder.
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    /// <summary>
    /// The definition of a vault application: its GUID, name, assembly and application class,
    /// and its services, each with its class, GUID, name and free settings that only the
    /// application reads.
    /// </summary>
    public class ApplicationDefinition
    {
        public const string FileName = "application.json";

        public Guid Guid { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The application assembly, relative to the application folder.
        /// </summary>
        public string Assembly { get; set; }

        public string ApplicationClass { get; set; }

        public List<JObject> Services { get; set; } = new List<JObject>();

        [JsonIgnore]
        public string Folder { get; private set; }

        /// <summary>
        /// Reads the definitions of the application folders under a folder, in name order;
        /// folders without a definition file are left out.
        /// </summary>
        public static List<ApplicationDefinition> ReadAll(string applicationsFolder)
        {
            var definitions = new List<ApplicationDefinition>();
            foreach (string folder in Directory.GetDirectories(applicationsFolder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string file = Path.Combine(folder, FileName);
                if (File.Exists(file))
                {
                    var definition = JsonConvert.DeserializeObject<ApplicationDefinition>(File.ReadAllText(file));
                    definition.Folder = Path.GetFullPath(folder);
                    definitions.Add(definition);
                }
            }
            return definitions;
        }

        /// <summary>
        /// Gets the short name of the application: the name of its folder.
        /// </summary>
        public string Id => Path.GetFileName(this.Folder);

        /// <summary>
        /// Gets the GUID of the service with the given name; null if there is none.
        /// </summary>
        public string FindService(string service)
        {
            var match = this.Services.FirstOrDefault(s => string.Equals((string)s["Name"], service, StringComparison.OrdinalIgnoreCase));
            return match != null ? (string)match["Guid"] : null;
        }

        public VaultApplicationInfo ToApplicationInfo(string licenseCode)
        {
            return new VaultApplicationInfo
            {
                Guid = this.Guid,
                Name = this.Name,
                Path = this.Folder,
                AssemblyPath = Path.Combine(this.Folder, this.Assembly),
                ApplicationClassName = this.ApplicationClass,
                LicenseCode = licenseCode,
                TempPath = Path.Combine(Path.GetTempPath(), this.Guid.ToString("N"))
            };
        }
    }
}
