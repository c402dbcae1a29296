// Stand-in for the document server's own data of a vault: the object types and value lists that metadata suggestions map onto.
using CyviRel.Common.Types;
using System.Collections.Generic;

namespace ServerStandIn
{
    public partial class ServerVaultStore
    {
        public Dictionary<int, ObjectTypeBasic> ObjectTypes { get; set; } = new Dictionary<int, ObjectTypeBasic>();

        /// <summary>
        /// The items of each value list, by value list id; the value list of an object type has
        /// the object type's id and its objects as items.
        /// </summary>
        public Dictionary<int, List<Lookup>> ValueListItems { get; set; } = new Dictionary<int, List<Lookup>>();

        public ObjectTypeBasic GetObjectType(int objectType)
        {
            lock (this)
            {
                return this.ObjectTypes.TryGetValue(objectType, out ObjectTypeBasic found) ? found : null;
            }
        }

        public List<Lookup> GetValueListItems(int valueList)
        {
            lock (this)
            {
                return this.ValueListItems.TryGetValue(valueList, out List<Lookup> items) ? new List<Lookup>(items) : new List<Lookup>();
            }
        }
    }
}
