// Stand-in for a third-party repository connector: a folder connection that crawls its folder itself.
using CyviRel.Extensibility.ExternalRepositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;

namespace SampleApplication.Repository
{
    /// <summary>
    /// A folder connection whose setting "CustomCrawling" is true: its indexers crawl with the
    /// connection's own crawlers instead of walking its folders. The objects are the files and
    /// folders below the root, by id, with their versions (their last write times). The listings
    /// that the delta crawlers saw are kept in a folder beside the root (ROOT.listings).
    /// </summary>
    public class CrawledFolderConnection : FolderConnection, ICustomCrawling
    {
        public CrawledFolderConnection(string id, string root, JObject settings)
            : base(id, root, settings)
        {
        }

        public bool IsCrawlingAllowed(string connectionId)
        {
            return true;
        }

        public IDeltaCrawler CreateDeltaCrawler(UserConfiguration userConfiguration)
        {
            return new FolderDeltaCrawler(this);
        }

        public IFullCrawler CreateFullCrawler(UserConfiguration userConfiguration)
        {
            return new FolderFullCrawler(this);
        }

        /// <summary>
        /// Gets the objects now, by id in ordinal order, with their versions.
        /// </summary>
        internal SortedDictionary<string, string> List()
        {
            var objects = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string path in Directory.EnumerateFileSystemEntries(this.Root, "*", SearchOption.AllDirectories))
            {
                if (Directory.Exists(path) || FolderSession.IsObjectFile(Path.GetFileName(path)))
                {
                    objects.Add(path.Substring(this.Root.Length).Replace(Path.DirectorySeparatorChar, '/'), File.GetLastWriteTimeUtc(path).Ticks.ToString());
                }
            }
            return objects;
        }

        /// <summary>
        /// Gets the path of a kept listing.
        /// </summary>
        internal string ListingPath(string name)
        {
            return Path.Combine(this.Root + ".listings", name);
        }
    }

    /// <summary>
    /// A crawler of a crawled folder connection, living until it is disposed.
    /// </summary>
    public abstract class FolderConnectionCrawler : MarshalByRefObject, IDisposable
    {
        protected FolderConnectionCrawler(CrawledFolderConnection connection)
        {
            this.Connection = connection;
        }

        protected CrawledFolderConnection Connection { get; }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            RemotingServices.Disconnect(this);
        }
    }

    /// <summary>
    /// Lists the objects in id order, in batches; its position is the id it gave last ("": none).
    /// </summary>
    public class FolderFullCrawler : FolderConnectionCrawler, IFullCrawler
    {
        private string position = "";

        public FolderFullCrawler(CrawledFolderConnection connection)
            : base(connection)
        {
        }

        public bool HasMoreObjects => this.Remaining().Any();

        public CrawlerBatch GetNextBatch(int preferredBatchSize)
        {
            List<string> batch = this.Remaining().Take(Math.Max(preferredBatchSize, 1)).ToList();
            this.position = batch.LastOrDefault() ?? this.position;
            return new CrawlerBatch { NewAndModifiedObjects = batch.Select(id => new ObjectVersionIdentity(id, null, 0)).ToList() };
        }

        public string GetCurrentPosition()
        {
            return this.position;
        }

        public bool MoveToPosition(string position)
        {
            if (position != "" && position?.StartsWith("/") != true)
            {
                return false;
            }
            this.position = position;
            return true;
        }

        public void MoveToFirstPosition()
        {
            this.position = "";
        }

        private IEnumerable<string> Remaining()
        {
            return this.Connection.List().Keys.Where(id => string.CompareOrdinal(id, this.position) > 0);
        }
    }

    /// <summary>
    /// Reports the objects added, changed and removed since the listing it last saw, kept as a
    /// file named by its position; each batch keeps the listing it reported up to in place of it.
    /// </summary>
    public class FolderDeltaCrawler : FolderConnectionCrawler, IDeltaCrawler
    {
        private string position;

        public FolderDeltaCrawler(CrawledFolderConnection connection)
            : base(connection)
        {
        }

        public bool HasMoreObjects
        {
            get
            {
                CrawlerBatch changes = this.Changes(out _);
                return changes.NewAndModifiedObjects.Any() || changes.RemovedObjects.Any();
            }
        }

        public CrawlerBatch GetNextBatch(int preferredBatchSize)
        {
            CrawlerBatch changes = this.Changes(out SortedDictionary<string, string> now);
            string previous = this.position;
            this.Keep(now);
            File.Delete(this.Connection.ListingPath(previous));
            return changes;
        }

        public string GetCurrentPosition()
        {
            return this.position;
        }

        public bool MoveToPosition(string position)
        {
            if (position == null || position.Contains("/") || !File.Exists(this.Connection.ListingPath(position)))
            {
                return false;
            }
            this.position = position;
            return true;
        }

        /// <summary>
        /// Starts from the objects there are now.
        /// </summary>
        public void MoveToFirstPosition()
        {
            this.Keep(this.Connection.List());
        }

        private CrawlerBatch Changes(out SortedDictionary<string, string> now)
        {
            if (this.position == null)
            {
                this.MoveToFirstPosition();
            }
            Dictionary<string, string> seen = File.ReadAllLines(this.Connection.ListingPath(this.position)).Select(l => l.Split('\t')).ToDictionary(l => l[0], l => l[1]);
            SortedDictionary<string, string> objects = now = this.Connection.List();
            return new CrawlerBatch
            {
                NewAndModifiedObjects = objects.Where(o => !seen.TryGetValue(o.Key, out string version) || version != o.Value).Select(o => new ObjectVersionIdentity(o.Key, null, 0)).ToList(),
                RemovedObjects = seen.Where(o => !objects.ContainsKey(o.Key)).Select(o => new ObjectVersionIdentity(o.Key, o.Value, long.Parse(o.Value))).ToList()
            };
        }

        private void Keep(SortedDictionary<string, string> objects)
        {
            string name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(this.Connection.ListingPath(name)));
            File.WriteAllLines(this.Connection.ListingPath(name), objects.Select(o => o.Key + "\t" + o.Value));
            this.position = name;
        }
    }
}
