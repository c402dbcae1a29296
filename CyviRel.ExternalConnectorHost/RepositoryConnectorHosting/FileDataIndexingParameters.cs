namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The parameters of a file data indexing batch.
    /// </summary>
    public class FileDataIndexingParameters : IndexerParameterBase
    {
        /// <summary>
        /// Gets or sets whether each result lists all file ids of its object.
        /// </summary>
        public bool IncludeAllFileIds { get; set; }
    }
}
