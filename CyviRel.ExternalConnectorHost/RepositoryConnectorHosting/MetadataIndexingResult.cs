using CyviRel.Common.Types;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A result of the metadata indexer: the object and its versions.
    /// </summary>
    public class MetadataIndexingResult : IndexingResult
    {
        public ObjIDInfoForMIX Object { get; set; }

        public List<ObjVerDataForMIX> Versions { get; set; }
    }
}
