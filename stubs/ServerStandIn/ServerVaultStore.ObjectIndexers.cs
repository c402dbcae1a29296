// Stand-in for the document server's own data of a vault: its objects, as the server hands them to object indexers.
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public partial class ServerVaultStore
    {
        /// <summary>
        /// The vault's objects, each at its latest version.
        /// </summary>
        public List<VaultObject> Objects { get; set; } = new List<VaultObject>();

        /// <summary>
        /// Gets the latest version of an object and its property values.
        /// </summary>
        /// <exception cref="ArgumentException">The vault has no such object.</exception>
        public ObjectVersionAndProperties GetLatestVersionAndProperties(ObjectID objID)
        {
            VaultObject stored;
            lock (this)
            {
                stored = this.Objects.FirstOrDefault(o => o.Type == objID.Type && o.ID == objID.ID)
                    ?? throw new ArgumentException("No object " + objID);
            }
            return new ObjectVersionAndProperties
            {
                ObjVer = new ObjVer { Type = objID.Type, ID = objID.ID, Version = stored.Version },
                Properties = stored.Properties.ToDictionary(p => p.Key, p => (object)p.Value)
            };
        }
    }

    /// <summary>
    /// An object of the vault at its latest version: its property values by property definition.
    /// </summary>
    public class VaultObject
    {
        public int Type { get; set; }

        public int ID { get; set; }

        public int Version { get; set; } = 1;

        public Dictionary<int, string> Properties { get; set; } = new Dictionary<int, string>();
    }
}
