// Stand-in for CyviRelAPI, the document server's COM API: storing named values (see README, Stand-ins).
using System.Collections.Generic;

namespace CyviRelAPI
{
    public partial class VaultStore
    {
        /// <summary>
        /// Adds the values to the namespace, replacing those of the same name.
        /// </summary>
        public void SetNamedValues(MFNamedValueType type, string namespaceName, NamedValues namedValues)
        {
            lock (this.namedValues)
            {
                if (!this.namedValues.TryGetValue(type + "/" + namespaceName, out Dictionary<string, object> values))
                {
                    this.namedValues[type + "/" + namespaceName] = values = new Dictionary<string, object>();
                }
                foreach (var pair in namedValues)
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }
    }

    public partial class VaultNamedValueStorageOperations
    {
        public void SetNamedValues(MFNamedValueType type, string namespaceName, NamedValues namedValues)
        {
            this.store.SetNamedValues(type, namespaceName, namedValues);
        }
    }
}
