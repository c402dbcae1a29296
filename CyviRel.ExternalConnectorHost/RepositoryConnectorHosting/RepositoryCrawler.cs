using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.Json;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The crawler of one indexer of a connection: the full crawler (the connector's own, or the
    /// host's folder crawler) until it has crawled everything, then the connector's delta crawler,
    /// where it offers one, with the changes since.
    /// </summary>
    public class RepositoryCrawler : IRepositoryCrawler
    {
        private readonly IFullCrawler fullCrawler;
        private readonly IDeltaCrawler deltaCrawler;

        public RepositoryCrawler(MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId, IDeltaCrawler deltaCrawler, IFullCrawler fullCrawler)
            : this(mappedDeclaration, connectionId, fullCrawler)
        {
            this.deltaCrawler = deltaCrawler;
        }

        public RepositoryCrawler(MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId, IFullCrawler fullCrawler)
        {
            this.fullCrawler = fullCrawler;
        }

        private IFullCrawler Current => this.deltaCrawler == null || this.fullCrawler.HasMoreObjects ? this.fullCrawler : this.deltaCrawler;

        public bool HasMoreObjectsForRequest(IndexingRequest request)
        {
            return this.Current.HasMoreObjects;
        }

        /// <summary>
        /// The batches of a connector's crawler are crawling passes.
        /// </summary>
        public CrawlerResponse GetNextBatchForRequest(IndexingRequest request, int preferredBatchSize)
        {
            IFullCrawler crawler = this.Current;
            if (crawler is CustomCrawler customCrawler)
            {
                return customCrawler.GetNextBatch(preferredBatchSize);
            }
            CrawlerBatch batch = crawler.GetNextBatch(preferredBatchSize);
            return new CrawlerResponse { Iteration = CrawlerResponse.CrawlerIteration.Crawling, NewAndModifiedObjects = batch.NewAndModifiedObjects, RemovedObjects = batch.RemovedObjects };
        }

        /// <summary>
        /// With a delta crawler, the positions of both crawlers as a JSON array.
        /// </summary>
        public string GetCurrentPositionAsString()
        {
            return this.deltaCrawler == null ? this.fullCrawler.GetCurrentPosition()
                : JsonUtilities.ToJSON(new List<string> { this.fullCrawler.GetCurrentPosition(), this.deltaCrawler.GetCurrentPosition() });
        }

        public bool MoveToPosition(string position)
        {
            if (this.deltaCrawler == null)
            {
                return this.fullCrawler.MoveToPosition(position);
            }
            List<string> positions;
            try
            {
                positions = JsonUtilities.FromJSON<List<string>>(position);
            }
            catch (JsonException)
            {
                return false;
            }
            return positions?.Count == 2 && this.fullCrawler.MoveToPosition(positions[0]) && this.deltaCrawler.MoveToPosition(positions[1]);
        }

        public void MoveToFirstPosition()
        {
            this.fullCrawler.MoveToFirstPosition();
            this.deltaCrawler?.MoveToFirstPosition();
        }

        public void Dispose()
        {
            this.fullCrawler.Dispose();
            this.deltaCrawler?.Dispose();
        }
    }
}
