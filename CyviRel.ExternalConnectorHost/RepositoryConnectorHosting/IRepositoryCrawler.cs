using CyviRel.Common.Types;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Finds the objects of a repository for an indexer, batch by batch, from a position that can
    /// be saved as a string and restored.
    /// </summary>
    public interface IRepositoryCrawler : IDisposable
    {
        bool HasMoreObjectsForRequest(IndexingRequest request);

        CrawlerResponse GetNextBatchForRequest(IndexingRequest request, int preferredBatchSize);

        string GetCurrentPositionAsString();

        /// <returns>False if the crawler cannot continue from the position.</returns>
        bool MoveToPosition(string position);

        void MoveToFirstPosition();
    }
}
