using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using Xunit;
using IndexerPartition = CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.IndexerPartition;

/// <summary>
/// The rules of the indexers and of the folder crawler, over the sample connection "docs".
/// </summary>
public class IndexerRulesTests
{
    /// <summary>
    /// A connector's crawler that gives the batches of object ids it was handed, in turn; a null
    /// batch fails.
    /// </summary>
    sealed class ScriptedCrawler : IFullCrawler
    {
        readonly Queue<string[]> batches;

        public int Calls;

        public ScriptedCrawler(params string[][] batches)
        {
            this.batches = new Queue<string[]>(batches);
        }

        public bool HasMoreObjects => this.batches.Count > 0;

        public CrawlerBatch GetNextBatch(int preferredBatchSize)
        {
            this.Calls++;
            string[] ids = this.batches.Dequeue() ?? throw new InvalidOperationException("The crawler failed.");
            return new CrawlerBatch { NewAndModifiedObjects = ids.Select(id => new ObjectVersionIdentity(id, null, 0)).ToList() };
        }

        public string GetCurrentPosition() => this.Calls.ToString();

        public bool MoveToPosition(string position) => true;

        public void MoveToFirstPosition() { }

        public void Dispose() { }
    }

    static readonly IndexingRequestFlags All = new IndexingRequestFlags { AcceptModifications = true, AcceptDestructions = true };

    static RepositoryConnectorHost Host(TestVault vault) => vault.Host.RepositoryConnectorHost;

    static MappedRepositoryConnectorDeclaration Mapped(TestVault vault) =>
        new MappedRepositoryConnectorDeclaration(new RemoteHandle<RepositoryConnectorDeclaration>(Host(vault).GetConnection("docs").Connection.Declaration, null));

    static MetadataIndexer Indexer(TestVault vault, ScriptedCrawler crawler, SearchIndexOptions options = null) =>
        new MetadataIndexer("docs", IndexerPartition.Single, options != null ? new RemoteHandle<SearchIndexOptions>(options, null) : null, Mapped(vault),
            new RepositoryCrawler(Mapped(vault), "docs", crawler), Host(vault));

    static IndexingRequest Request() => new IndexingRequest { ExternalRepositoryConnectionId = "docs", ControlFlags = All, LastVersion = new LogicalTimestamp(new LogicalTimestampString()) };

    static MetadataIndexingParameters Three => new MetadataIndexingParameters { RequestedObjects = 3, ControlFlags = All };

    static string[] Ids<T>(IndexingResults<T> results) where T : IndexingResult => results.Results.Select(r => r.ObjectIdentity.Id).ToArray();

    static string[] Ids(CrawlerResponse response) => response.NewAndModifiedObjects.Select(o => o.Id).ToArray();

    [Fact]
    public void BatchesMergeQueuedChangesWithTheCrawlDropDuplicatesPairFilesWithTheirObjectsAndRetryWithinABudget()
    {
        using (var vault = IndexingTests.Start())
        {
            // A queued change of an object that the crawl finds too is one entry, silently.
            using (var indexer = Indexer(vault, new ScriptedCrawler(new[] { "/readme.txt", "/reports/q1.txt" })))
            {
                var readme = new ObjectVersionIdentity("/readme.txt", null, 0);
                indexer.HandleObjectsChangedEvent(new ObjectEventArgs("docs", new[] { new ConnectorCallResult(readme.ToObjId(Mapped(vault), "docs"), null, readme, true, null) },
                    new ConnectorCallResult[0], new ConnectorCallResult[0]));
                Assert.Equal(new[] { "/readme.txt", "/reports/q1.txt" }, Ids(indexer.GetNextBatch(Request(), Three)));
                Assert.DoesNotContain(vault.Events, e => e.Contains("duplicate"));
            }

            // The crawler giving an object twice in one batch: the later one is dropped with a warning.
            using (var indexer = Indexer(vault, new ScriptedCrawler(new[] { "/readme.txt" }, new[] { "/readme.txt" })))
            {
                Assert.Equal(new[] { "/readme.txt" }, Ids(indexer.GetNextBatch(Request(), Three)));
                Assert.Single(vault.Events, e => e.Contains("returned a duplicate of the object: /readme.txt"));
            }

            // An object gone before its data is read is left out, and the files keep their own object.
            var gone = new ScriptedCrawler(new[] { "/gone.txt", "/readme.txt" });
            using (var indexer = new FileDataIndexer("docs", IndexerPartition.Single, null, Mapped(vault), new RepositoryCrawler(Mapped(vault), "docs", gone), Host(vault)))
            {
                var files = indexer.GetNextBatch(Request(), new FileDataIndexingParameters { RequestedObjects = 3, ControlFlags = All });
                Assert.Equal(new[] { "/readme.txt" }, Ids(files));
                Assert.Equal("/readme.txt", files.Results.Single().File.ObjFileVersion.ObjId.RepositoryItemId);
            }

            // With an error limit of one, a batch retries a failing crawler ten times, then skips.
            var failing = new ScriptedCrawler(Enumerable.Repeat<string[]>(null, 11).ToArray());
            using (var indexer = Indexer(vault, failing, new SearchIndexOptions { ErrorLimitInOneBatch = 1 }))
            {
                Assert.Empty(indexer.GetNextBatch(Request(), Three).Results);
                Assert.Equal(11, failing.Calls);
                Assert.Single(vault.Events, e => e.Contains("Indexing failed 10 times in a row"));
            }
        }
    }

    [Fact]
    public void TimestampsCarryTheCrawlPositionAndTheServersClockIsNotAhead()
    {
        using (var vault = IndexingTests.Start())
        {
            var host = Host(vault);
            var request = Request();
            var first = host.GetNextObjectsForMetadataIx(request, 1, null);
            Assert.Equal(new[] { "/reports" }, Ids(first));

            // Indexers made anew continue from the position in the timestamp.
            vault.Server.Execute("ext repository Folders docs invalidate");
            Assert.Equal(new[] { "/readme.txt", "/reports/q1.txt" }, Ids(host.GetNextObjectsForMetadataIx(new IndexingRequest(request, first.LastSeenVersion), 10, null)));

            // A state of another version restarts the crawl; a time ahead of the host's is moved back.
            var other = new LogicalTimestamp(first.LastSeenVersion);
            other.Value.String.Timestamp = "{\"version\":1,\"crawlerPosition\":\"{}\"}";
            other.Value.String.CreatedAtUtc = DateTime.UtcNow.AddDays(1);
            Assert.Equal(new[] { "/reports" }, Ids(host.GetNextObjectsForMetadataIx(new IndexingRequest(request, other), 1, null)));
            Assert.Contains(vault.Events, e => e.Contains("The clocks may differ"));
        }
    }

    static FolderCrawler Crawler(TestVault vault, int refreshHours = 0, int fullCheckHours = 0, bool fast = false) =>
        new FolderCrawler("docs", vault.Server.Definitions.Single(d => d.Id == "repository").ToApplicationInfo(null), Host(vault), ErrorReportingLevel.Detailed,
            new RemoteHandle<FolderCrawlerOptions>(new FolderCrawlerOptions { RefreshPeriodInHours = refreshHours, NewObjectCheckPeriodInHours = fullCheckHours, IndexObjectDataAssociatedWithFolders = true }, null),
            new RemoteHandle<DebugOptionsDeclaration>(new DebugOptionsDeclaration { FastFolderCrawlerRefresh = fast }, null));

    /// <summary>
    /// A crawler at the end of a crawl made the given time ago, after a full check the other time ago.
    /// </summary>
    static FolderCrawler Completed(FolderCrawler crawler, TimeSpan ago, TimeSpan fullCheckAgo)
    {
        Assert.True(crawler.MoveToPosition(new FolderCrawlerPosition(DateTime.UtcNow - ago, null, DateTime.UtcNow - fullCheckAgo, DateTime.UtcNow - ago, null, null, 0, 0)));
        return crawler;
    }

    [Fact]
    public void FolderCrawlerResumesFromItsPositionAndCrawlsAgainAfterItsPeriods()
    {
        using (var vault = IndexingTests.Start())
        {
            var crawler = Crawler(vault);
            crawler.MoveToFirstPosition();
            Assert.Equal(new[] { "/reports" }, Ids(crawler.GetNextBatch(1)));
            var resumed = Crawler(vault);
            Assert.True(resumed.MoveToPosition(crawler.GetCurrentPositionAsString()));
            Assert.Equal(new[] { "/readme.txt", "/reports/q1.txt" }, Ids(resumed.GetNextBatch(10)));
            Assert.False(resumed.HasMoreObjects);
            Assert.False(resumed.MoveToPosition("no position"));

            // A completed crawl is repeated after the refresh period: 23 hours unless set, its
            // hours read as minutes in the fast mode of the debug options.
            var twoHours = TimeSpan.FromHours(2);
            Assert.False(Completed(Crawler(vault), twoHours, twoHours).HasMoreObjects);
            Assert.False(Completed(Crawler(vault, 3), twoHours, twoHours).HasMoreObjects);
            Assert.True(Completed(Crawler(vault, 1), twoHours, twoHours).HasMoreObjects);
            Assert.True(Completed(Crawler(vault, 3, fast: true), twoHours, twoHours).HasMoreObjects);

            // It finds the objects changed since the previous crawl, and all of them once the full
            // check period has passed.
            File.SetLastWriteTimeUtc(vault.Docs("readme.txt"), DateTime.UtcNow.AddDays(-5));
            var twoDays = TimeSpan.FromDays(2);
            var modified = Completed(Crawler(vault, 1, 24), twoDays, TimeSpan.FromHours(1)).GetNextBatch(10);
            Assert.Equal(CrawlerResponse.CrawlerIteration.CheckForModifiedObjects, modified.Iteration);
            Assert.Equal(new[] { "/reports", "/reports/q1.txt" }, Ids(modified));
            // A crawl loaded before its refresh period has passed keeps its start as the next crawl's cutoff.
            var idle = Completed(Crawler(vault, 3, 24), twoHours, TimeSpan.FromHours(1));
            idle.CrawlingCompletedUtc = DateTime.UtcNow - twoDays;
            Assert.Equal(new[] { "/reports", "/reports/q1.txt" }, Ids(idle.GetNextBatch(10)));
            var all = Completed(Crawler(vault, 1, 24), twoDays, twoDays).GetNextBatch(10);
            Assert.Equal(CrawlerResponse.CrawlerIteration.CheckForNewObjects, all.Iteration);
            Assert.Equal(new[] { "/reports", "/readme.txt", "/reports/q1.txt" }, Ids(all));
        }
    }
}
