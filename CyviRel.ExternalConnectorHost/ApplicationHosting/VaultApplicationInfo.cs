using CyviRel.Extensibility.Applications;
using CyviRelAPI;
using System;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    /// <summary>
    /// Describes a vault application to load. Serializable, so that it is copied by value into the
    /// application's domain; the vault and the server access it holds cross as references.
    /// </summary>
    [Serializable]
    public class VaultApplicationInfo : IApplicationContext
    {
        /// <summary>
        /// Gets or sets the GUID of the application.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the application folder; the base folder of the application's domain.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the path of the application assembly.
        /// </summary>
        public string AssemblyPath { get; set; }

        /// <summary>
        /// Gets or sets the full name of the class that implements <see cref="IApplication"/>.
        /// </summary>
        public string ApplicationClassName { get; set; }

        /// <summary>
        /// Gets or sets the license code of the application.
        /// </summary>
        public string LicenseCode { get; set; }

        /// <summary>
        /// Gets or sets the folder for the application's temporary files.
        /// </summary>
        public string TempPath { get; set; }

        /// <summary>
        /// Gets or sets the permanent login of the host.
        /// </summary>
        public Vault PermanentVault { get; set; }

        /// <summary>
        /// Gets or sets the server access of the application.
        /// </summary>
        public IServerAccess ServerAccess { get; set; }
    }
}
