using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The crawler of one indexer of a connection: the host's own full crawler, with the
    /// connector's delta crawler where it offers one.
    /// </summary>
    public class RepositoryCrawler : IRepositoryCrawler
    {
        private readonly CustomCrawler fullCrawler;

        public RepositoryCrawler(MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId, IDeltaCrawler deltaCrawler, IFullCrawler fullCrawler)
            : this(mappedDeclaration, connectionId, fullCrawler)
        {
            throw new NotImplementedException("Delta crawlers of connectors: issue 12.");
        }

        public RepositoryCrawler(MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId, IFullCrawler fullCrawler)
        {
            this.fullCrawler = fullCrawler as CustomCrawler
                ?? throw new NotImplementedException("Full crawlers of connectors: issue 12.");
        }

        public bool HasMoreObjectsForRequest(IndexingRequest request)
        {
            return this.fullCrawler.HasMoreObjects;
        }

        public CrawlerResponse GetNextBatchForRequest(IndexingRequest request, int preferredBatchSize)
        {
            return this.fullCrawler.GetNextBatch(preferredBatchSize);
        }

        public string GetCurrentPositionAsString()
        {
            return this.fullCrawler.GetCurrentPositionAsString();
        }

        public bool MoveToPosition(string position)
        {
            return this.fullCrawler.MoveToPosition(position);
        }

        public void MoveToFirstPosition()
        {
            this.fullCrawler.MoveToFirstPosition();
        }

        public void Dispose()
        {
            this.fullCrawler.Dispose();
        }
    }
}
