namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The state an indexer keeps in the logical timestamps it hands to the server, as JSON.
    /// </summary>
    public class IndexingState
    {
        /// <summary>
        /// Gets or sets the format version; 2 is the current one.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets the crawler position as written by the crawler.
        /// </summary>
        public string CrawlerPosition { get; set; }
    }
}
