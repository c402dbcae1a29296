using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The parameters of a metadata indexing batch.
    /// </summary>
    public class MetadataIndexingParameters : IndexerParameterBase
    {
        /// <summary>
        /// Gets or sets the id of the last object the server has indexed.
        /// </summary>
        public ObjID LastObjectId { get; set; }
    }
}
