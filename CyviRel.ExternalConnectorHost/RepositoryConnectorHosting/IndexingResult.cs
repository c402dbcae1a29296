using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// One result of an indexing batch.
    /// </summary>
    public class IndexingResult
    {
        /// <summary>
        /// Gets or sets the object version the result is about.
        /// </summary>
        public ObjectVersionIdentity ObjectIdentity { get; set; }
    }
}
