// Stand-in for a third-party vault application's object indexer: keeps the objects it is given in an index file of its own.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication
{
    /// <summary>
    /// An object indexer whose index is a JSON file: under "TYPE:ID" each object's indexed
    /// version and property values.
    /// </summary>
    public class FileObjectIndexer : MarshalByRefObject, IObjectIndexer
    {
        private static readonly object sync = new object();

        public FileObjectIndexer(string id, IndexerConfiguration configuration, string indexFile)
        {
            this.Id = id;
            this.Configuration = configuration;
            this.IndexFile = indexFile;
        }

        public string Id { get; }

        public IndexerConfiguration Configuration { get; }

        public string IndexFile { get; }

        public void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectVersionWithProperties)
        {
            this.UpdateIndex(index =>
            {
                foreach (var objectVersion in objectVersionWithProperties)
                {
                    index[objectVersion.ObjVer.Type + ":" + objectVersion.ObjVer.ID] = new JObject
                    {
                        ["Version"] = objectVersion.ObjVer.Version,
                        ["Properties"] = JObject.FromObject(objectVersion.Properties)
                    };
                }
            });
        }

        /// <summary>
        /// Removes the objects from the index; if one of them is not there, removes none and throws.
        /// </summary>
        public void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds)
        {
            this.UpdateIndex(index =>
            {
                var unknown = objectIds.FirstOrDefault(o => index[o.ToString()] == null);
                if (unknown != null)
                {
                    throw new KeyNotFoundException("Object " + unknown + " is not in index " + this.Id);
                }
                objectIds.ForEach(o => index.Remove(o.ToString()));
            });
        }

        private void UpdateIndex(Action<JObject> change)
        {
            lock (sync)
            {
                var index = File.Exists(this.IndexFile) ? JObject.Parse(File.ReadAllText(this.IndexFile)) : new JObject();
                change(index);
                File.WriteAllText(this.IndexFile, index.ToString());
            }
        }
    }
}
