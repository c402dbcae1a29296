// Stand-in for CyviRelAPI, the document server's COM API (see README, Stand-ins).
using System;
using System.Collections.Generic;

namespace CyviRelAPI
{
    /// <summary>
    /// A vault of the document server. Serializable, so each AppDomain gets a copy; the vault's state
    /// stays in one place, behind a store that derives from MarshalByRefObject.
    /// </summary>
    [Serializable]
    public partial class Vault
    {
        private VaultStore store;

        public Vault()
        {
        }

        public Vault(VaultStore store)
        {
            this.store = store;
        }

        public string Name => this.store.Name;

        public VaultNamedValueStorageOperations NamedValueStorageOperations => new VaultNamedValueStorageOperations(this.store);

        /// <summary>
        /// The vault GUID in registry format, e.g. "{0A1B...}".
        /// </summary>
        public string GetGUID()
        {
            return this.store.Guid.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// Makes this instance a second login to the same vault.
        /// </summary>
        public void CloneFrom(Vault vault)
        {
            this.store = vault.store;
        }
    }

    [Serializable]
    public partial class VaultClass : Vault
    {
    }

    /// <summary>
    /// Holds the state of one vault; every Vault copy refers to it, across AppDomains through a proxy.
    /// </summary>
    public partial class VaultStore : MarshalByRefObject
    {
        private readonly Dictionary<string, Dictionary<string, object>> namedValues = new Dictionary<string, Dictionary<string, object>>();

        public VaultStore(string name, Guid guid)
        {
            this.Name = name;
            this.Guid = guid;
        }

        public string Name { get; }

        public Guid Guid { get; }

        public override object InitializeLifetimeService()
        {
            // The store lives as long as its domain.
            return null;
        }

        public NamedValues GetNamedValues(MFNamedValueType type, string namespaceName)
        {
            lock (this.namedValues)
            {
                var result = new NamedValues();
                if (this.namedValues.TryGetValue(type + "/" + namespaceName, out Dictionary<string, object> values))
                {
                    foreach (var pair in values)
                    {
                        result.Add(pair.Key, pair.Value);
                    }
                }
                return result;
            }
        }

        public void RemoveNamedValues(MFNamedValueType type, string namespaceName, Strings names)
        {
            lock (this.namedValues)
            {
                if (this.namedValues.TryGetValue(type + "/" + namespaceName, out Dictionary<string, object> values))
                {
                    foreach (string name in names)
                    {
                        values.Remove(name);
                    }
                }
            }
        }
    }

    [Serializable]
    public partial class VaultNamedValueStorageOperations
    {
        private readonly VaultStore store;

        internal VaultNamedValueStorageOperations(VaultStore store)
        {
            this.store = store;
        }

        public NamedValues GetNamedValues(MFNamedValueType type, string namespaceName)
        {
            return this.store.GetNamedValues(type, namespaceName);
        }

        public void RemoveNamedValues(MFNamedValueType type, string namespaceName, Strings names)
        {
            this.store.RemoveNamedValues(type, namespaceName, names);
        }
    }

    [Serializable]
    public partial class NamedValues : Dictionary<string, object>
    {
        public NamedValues()
        {
        }

        protected NamedValues(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public Strings Names
        {
            get
            {
                var names = new Strings();
                names.AddRange(this.Keys);
                return names;
            }
        }
    }

    [Serializable]
    public partial class Strings : List<string>
    {
    }

    public enum MFNamedValueType
    {
        MFConfigurationValue
    }

    public enum MFApplicationLicenseStatus
    {
        MFApplicationLicenseStatusUninitialized,
        MFApplicationLicenseStatusNotNeeded,
        MFApplicationLicenseStatusValid,
        MFApplicationLicenseStatusGrace,
        MFApplicationLicenseStatusValidWithWarnings,
        MFApplicationLicenseStatusInvalid
    }

    /// <summary>
    /// Passed through the host to applications; no members are read there.
    /// </summary>
    [Serializable]
    public partial class ObjVer
    {
    }

    [Serializable]
    public partial class PropertyValues
    {
    }
}
