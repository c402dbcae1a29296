using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// One batch of a crawler.
    /// </summary>
    public class CrawlerResponse
    {
        /// <summary>
        /// What kind of pass over the repository a batch comes from.
        /// </summary>
        public enum CrawlerIteration
        {
            Crawling,
            CheckForModifiedObjects,
            CheckForNewObjects
        }

        public CrawlerIteration Iteration { get; set; }

        public IReadOnlyList<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();

        public IReadOnlyList<ObjectVersionIdentity> RemovedObjects { get; set; } = new List<ObjectVersionIdentity>();

        /// <summary>
        /// Gets the new and modified objects with each object once, in its latest version found.
        /// </summary>
        public IEnumerable<ObjectVersionIdentity> GetUniqueNewAndModifiedObjects()
        {
            return this.NewAndModifiedObjects
                .GroupBy(o => o, ObjectIdentity.EqualityComparer)
                .Select(g => g.OrderByDescending(o => o.SortKey).First());
        }

        /// <summary>
        /// Gets the removed objects as successful call results without a current version.
        /// </summary>
        public IEnumerable<ConnectorCallResult> GetRemovedObjectsAsCallResults(MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId)
        {
            return this.RemovedObjects.Select(o => new ConnectorCallResult(o.ToObjId(mappedDeclaration, connectionId), o, null, true, null));
        }
    }
}
