// Stand-in for the document server's own data of a vault: kept in memory, or in vault.json under --data.
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    /// <summary>
    /// What the server keeps about one vault: its identity and licence, the property definitions,
    /// the licence codes of its applications and the authentication data of extensions.
    /// </summary>
    public partial class ServerVaultStore : IPropertyDefs
    {
        private string file;

        public string Name { get; set; } = "Sample Vault";

        public Guid Guid { get; set; } = Guid.NewGuid();

        public string LicenseSerialNumber { get; set; } = "";

        public string LicenseCode { get; set; } = "";

        public Dictionary<int, PropertyDef> PropertyDefs { get; set; } = new Dictionary<int, PropertyDef>();

        /// <summary>
        /// The licence code of each application, by application GUID.
        /// </summary>
        public Dictionary<Guid, string> ApplicationLicenses { get; set; } = new Dictionary<Guid, string>();

        public List<ExtensionAuthentication> ExtensionAuthentications { get; set; } = new List<ExtensionAuthentication>();

        /// <summary>
        /// The requests the host made of the server (notifications, indexer requests), in order.
        /// </summary>
        [JsonIgnore]
        public List<string> Requests { get; } = new List<string>();

        public PropertyDef this[int propertyDefId]
        {
            get
            {
                lock (this)
                {
                    return this.PropertyDefs.TryGetValue(propertyDefId, out PropertyDef propertyDef) ? propertyDef : null;
                }
            }
        }

        /// <summary>
        /// Opens the store of a data folder, creating vault.json there on first use; without a
        /// folder the store lives in memory only.
        /// </summary>
        public static ServerVaultStore Open(string dataFolder)
        {
            if (dataFolder == null)
            {
                return new ServerVaultStore();
            }
            Directory.CreateDirectory(dataFolder);
            string file = Path.Combine(dataFolder, "vault.json");
            var store = File.Exists(file) ? JsonConvert.DeserializeObject<ServerVaultStore>(File.ReadAllText(file)) : new ServerVaultStore();
            store.file = file;
            store.Save();
            return store;
        }

        /// <summary>
        /// Reads the metadata structure (the property definitions) again from vault.json.
        /// </summary>
        public void ReloadMetadataStructure()
        {
            if (this.file != null)
            {
                var stored = JsonConvert.DeserializeObject<ServerVaultStore>(File.ReadAllText(this.file));
                lock (this)
                {
                    this.PropertyDefs = stored.PropertyDefs;
                    this.ObjectTypes = stored.ObjectTypes;
                    this.ValueListItems = stored.ValueListItems;
                }
            }
        }

        public void Save()
        {
            if (this.file != null)
            {
                lock (this)
                {
                    File.WriteAllText(this.file, JsonConvert.SerializeObject(this, Formatting.Indented));
                }
            }
        }

        public void Record(string request)
        {
            lock (this.Requests)
            {
                this.Requests.Add(request);
            }
        }

        /// <summary>
        /// Finds the stored authentication data of a user (or special user) for an extension.
        /// </summary>
        public ExtensionAuthentication FindAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extension)
        {
            lock (this)
            {
                return this.ExtensionAuthentications.FirstOrDefault(a => a.UserType == userType && a.Extension == extension
                    && (userType != ExtensionAuthenticationSpecialUserType.None || a.UserId == userId));
            }
        }

        public void AddOrUpdateAuthentication(ExtensionAuthentication authentication)
        {
            lock (this)
            {
                this.ExtensionAuthentications.RemoveAll(a => a.UserType == authentication.UserType && a.UserId == authentication.UserId && a.Extension == authentication.Extension);
                this.ExtensionAuthentications.Add(authentication);
            }
            this.Save();
        }
    }

    public class ExtensionAuthentication
    {
        public int UserId { get; set; }

        public ExtensionAuthenticationSpecialUserType UserType { get; set; }

        public string Extension { get; set; }

        public string LoginAccount { get; set; }

        public ExtensionAuthenticationResponse Data { get; set; }
    }
}
