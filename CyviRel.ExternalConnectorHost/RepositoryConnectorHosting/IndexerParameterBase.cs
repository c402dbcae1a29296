using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The parameters of one indexing batch. The parameters must stay equal between the batches
    /// of one crawl.
    /// </summary>
    public class IndexerParameterBase
    {
        /// <summary>
        /// Gets or sets the number of objects requested.
        /// </summary>
        public uint RequestedObjects { get; set; }

        /// <summary>
        /// Gets or sets which kinds of changes the request accepts.
        /// </summary>
        public IndexingRequestFlags ControlFlags { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as IndexerParameterBase;
            return other != null && other.GetType() == this.GetType() && other.RequestedObjects == this.RequestedObjects;
        }

        public override int GetHashCode()
        {
            return this.RequestedObjects.GetHashCode();
        }
    }
}
