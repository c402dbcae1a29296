using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A result of the file data indexer: one file of an object.
    /// </summary>
    public class FileDataIndexingResult : IndexingResult
    {
        public FileInfoForFIX File { get; set; }
    }
}
