// Stand-in for CyviRelAPI, the document server's COM API: object ids, and object versions with their properties, as object indexers receive them (see README, Stand-ins).
using System;
using System.Collections.Generic;

namespace CyviRelAPI
{
    /// <summary>
    /// Identifies an object: its object type and its id within that type.
    /// </summary>
    [Serializable]
    public partial class ObjectID
    {
        public int Type { get; set; }

        public int ID { get; set; }

        /// <summary>
        /// "TYPE:ID", e.g. "0:12".
        /// </summary>
        public override string ToString()
        {
            return this.Type + ":" + this.ID;
        }
    }

    [Serializable]
    public partial class ObjIDs : List<ObjectID>
    {
    }

    /// <summary>
    /// A version of an object with its property values of that version, by property definition.
    /// </summary>
    [Serializable]
    public partial class ObjectVersionAndProperties
    {
        public ObjVer ObjVer { get; set; }

        public Dictionary<int, object> Properties { get; set; } = new Dictionary<int, object>();
    }

    [Serializable]
    public partial class ObjectVersionAndPropertiesOfMultipleObjects : List<ObjectVersionAndProperties>
    {
    }
}
