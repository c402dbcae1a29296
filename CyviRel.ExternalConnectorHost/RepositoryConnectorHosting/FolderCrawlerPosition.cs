using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Where a folder crawl stands: its times, the folders still to walk and the objects still to
    /// check. It is kept as JSON in the indexer's logical timestamp.
    /// </summary>
    public class FolderCrawlerPosition
    {
        /// <summary>
        /// For deserialization.
        /// </summary>
        public FolderCrawlerPosition()
        {
        }

        public FolderCrawlerPosition(
            DateTime crawlingStartedUtc,
            DateTime? previousCrawlingStartedUtc,
            DateTime? previousNewObjectCheckStartedUtc,
            DateTime? crawlingCompletedUtc,
            Stack<FolderIdentity> folders,
            Queue<ObjectVersionIdentity> objects,
            int failedObjects,
            int reportedFailedObjects)
        {
            this.CrawlingStartedUtc = crawlingStartedUtc;
            this.PreviousCrawlingStartedUtc = previousCrawlingStartedUtc;
            this.PreviousNewObjectCheckStartedUtc = previousNewObjectCheckStartedUtc;
            this.CrawlingCompletedUtc = crawlingCompletedUtc;
            // A stack enumerates from the top; the list is kept from the bottom so that the stack
            // can be rebuilt by pushing in list order.
            this.Folders = folders?.Reverse().ToList() ?? new List<FolderIdentity>();
            this.Objects = objects?.ToList() ?? new List<ObjectVersionIdentity>();
            this.FailedObjects = failedObjects;
            this.ReportedFailedObjects = reportedFailedObjects;
        }

        public DateTime CrawlingStartedUtc { get; set; }

        public DateTime? PreviousCrawlingStartedUtc { get; set; }

        public DateTime? PreviousNewObjectCheckStartedUtc { get; set; }

        public DateTime? CrawlingCompletedUtc { get; set; }

        /// <summary>
        /// Gets or sets the folders still to walk, the next one last.
        /// </summary>
        public List<FolderIdentity> Folders { get; set; } = new List<FolderIdentity>();

        /// <summary>
        /// Gets or sets the objects still to check, the next one first.
        /// </summary>
        public List<ObjectVersionIdentity> Objects { get; set; } = new List<ObjectVersionIdentity>();

        public int FailedObjects { get; set; }

        public int ReportedFailedObjects { get; set; }

        public Stack<FolderIdentity> GetFoldersAsStack()
        {
            return new Stack<FolderIdentity>(this.Folders);
        }

        public Queue<ObjectVersionIdentity> GetObjectsAsQueue()
        {
            return new Queue<ObjectVersionIdentity>(this.Objects);
        }
    }
}
