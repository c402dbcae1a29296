// Stand-in for the document server's own data of a vault: the external objects its search indexes hold.
using CyviRel.Common.Types;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public partial class ServerVaultStore
    {
        /// <summary>
        /// The external objects in their last indexed versions, by id.
        /// </summary>
        [JsonIgnore]
        public Dictionary<ObjID, ObjectVersionEx> IndexedObjects { get; } = new Dictionary<ObjID, ObjectVersionEx>(ObjID.EqualityComparer);

        /// <summary>
        /// Keeps the version of an object that an index got; one indexed as destroyed stays
        /// known as it was, for the other indexes.
        /// </summary>
        public void Indexed(ObjID objID, ObjectVersionEx objectVersion, bool destroyed)
        {
            lock (this.IndexedObjects)
            {
                if (!destroyed)
                {
                    this.IndexedObjects[objID] = objectVersion;
                }
            }
        }

        public List<ObjectVersionEx> FindIndexed(IEnumerable<ObjID> objIds)
        {
            lock (this.IndexedObjects)
            {
                return objIds.Where(this.IndexedObjects.ContainsKey).Select(o => this.IndexedObjects[o]).ToList();
            }
        }
    }
}
