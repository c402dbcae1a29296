using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.Json;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A full crawler that the host runs itself; its position is kept as a string.
    /// </summary>
    public abstract class CustomCrawler : IFullCrawler
    {
        public abstract bool HasMoreObjects { get; }

        public abstract bool CanReturnRemovedObjects { get; }

        public abstract CrawlerResponse GetNextBatch(int preferredBatchSize);

        public abstract void MoveToFirstPosition();

        public abstract string GetCurrentPositionAsString();

        /// <returns>False if the crawler cannot continue from the position.</returns>
        public abstract bool MoveToPosition(string position);

        /// <summary>
        /// Reports an error of the crawl.
        /// </summary>
        /// <returns>Whether the error was handled.</returns>
        protected abstract bool ReportError(string msg, ErrorLevel errorLevel);

        CrawlerBatch IFullCrawler.GetNextBatch(int preferredBatchSize)
        {
            CrawlerResponse response = this.GetNextBatch(preferredBatchSize);
            return new CrawlerBatch { NewAndModifiedObjects = response.NewAndModifiedObjects.ToList(), RemovedObjects = response.RemovedObjects.ToList() };
        }

        string IFullCrawler.GetCurrentPosition()
        {
            return this.GetCurrentPositionAsString();
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// A full crawler whose position is an object, kept as JSON.
    /// </summary>
    /// <typeparam name="TPosition">The type of the position.</typeparam>
    public abstract class CustomCrawler<TPosition> : CustomCrawler
        where TPosition : class
    {
        public abstract TPosition GetCurrentPosition();

        /// <returns>False if the crawler cannot continue from the position.</returns>
        public abstract bool MoveToPosition(TPosition position);

        public override string GetCurrentPositionAsString()
        {
            return JsonUtilities.ToJSON(this.GetCurrentPosition());
        }

        public override bool MoveToPosition(string position)
        {
            TPosition deserialized;
            try
            {
                deserialized = JsonUtilities.FromJSON<TPosition>(position);
            }
            catch (JsonException)
            {
                return false;
            }
            return deserialized != null && this.MoveToPosition(deserialized);
        }
    }
}
