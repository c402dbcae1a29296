using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The server's indexing of the sample connection "docs" (/readme.txt, the folder /reports,
/// /reports/q1.txt), with the service account's authentication kept before the start.
/// </summary>
public class IndexingTests
{
    /// <summary>
    /// The licensed flag becomes TestVault's metadataLayerLicensed, which decides whether a
    /// repository connector host runs at all.
    /// </summary>
    internal static TestVault Start(bool licensed = true) =>
        new TestVault(v => v.Server.Execute("setauth docs ServiceAccount password Account=carol Password=indexer"), licensed);

    /// <summary>
    /// Splits the output into lines; the last element is the summary.
    /// </summary>
    static string[] Ix(TestVault vault, string arguments) => vault.Server.Execute("ix " + arguments).Split('\n');

    /// <summary>
    /// The requests the server got (some come from background tasks), once it got those awaited:
    /// each a request, or a word of one.
    /// </summary>
    static List<string> Requests(TestVault vault, params string[] awaited)
    {
        // Background tasks add to this list, so it is copied under its own lock before it is
        // searched.
        var requests = vault.Server.Store.Requests;
        // Until polls at most 100 times, 100 ms apart, until each awaited string equals a request
        // or one of its space-separated words. It returns the last copy either way, so a timeout
        // shows up in the caller's assertions.
        return TestVault.Until(() => { lock (requests) return requests.ToList(); }, copy => awaited.All(a => copy.Any(r => r == a || r.Split(' ').Contains(a))));
    }

    [Fact]
    public void SearchIndexesOfTheConnectionsAreListedThroughTheBridgeOnlyWithTheLicence()
    {
        using (var vault = Start())
        {
            // One index for each kind — metadata, file data and both — all on the same connection.
            Assert.Equal(new[] { "Metadata", "FileDataIndexing", "Both" }.Select(d => "docs " + d + " acl=False partitions=2 engine=CMF_SE_MFileDBIndexer types=[0,1]"),
                vault.Server.Execute("indexes").Split('\n'));
        }
        using (var vault = Start(false))
        {
            // Without the licence, the command fails because no repository connector host is
            // running.
            Assert.StartsWith("error: InvalidOperationException: No repository connector host runs", vault.Server.Execute("indexes"));
        }
    }

    [Fact]
    public void CrawlsFindEveryObjectBatchByBatchAndPartitionsSplitThem()
    {
        using (var vault = Start())
        {
            var objects = new[] { "0:docs/reports [0=reports] files=0", "0:docs/readme.txt [0=readme.txt 1001=24] files=1", "0:docs/reports/q1.txt [0=q1.txt 1001=15] files=1" };
            // With --batch 1, each of the three objects comes in its own batch: 3 batches, 3
            // entries.
            Assert.Equal(objects.Concat(new[] { "docs metadata: 3 batches, 3 entries" }), Ix(vault, "docs metadata --batch 1"));
            // A second run continues from the saved timestamp and finds nothing new.
            Assert.Equal("docs metadata: 0 batches, 0 entries", vault.Server.Execute("ix docs metadata"));
            // The files indexer lists only objects that have files, so /reports (files=0) is left
            // out and both files fit in one batch.
            Assert.Equal(new[] { "0:docs/readme.txt file readme.txt", "0:docs/reports/q1.txt file q1.txt", "docs files: 1 batches, 2 entries" }, Ix(vault, "docs files"));

            // Each object falls into one of the two partitions of the combined index.
            string[] first = Ix(vault, "docs combined --partition 0/2"), second = Ix(vault, "docs combined --partition 1/2");
            // Together, the two partitions give each object exactly once.
            Assert.Equal(objects.OrderBy(o => o), first.Concat(second).Where(e => e.StartsWith("0:")).OrderBy(o => o));
            // Skip(1) leaves more than the summary line only if each partition got at least one
            // object.
            Assert.NotEmpty(first.Skip(1));
            Assert.NotEmpty(second.Skip(1));
            // Either the output or the log must show that the combined indexer was unavailable.
            Assert.Contains("Combined indexer was unavailable", vault.Server.Execute("ix docs combined") + string.Join("\n", vault.Events));
        }
    }

    [Fact]
    public void ChangesAfterACrawlReachTheNextBatchesAndTheServer()
    {
        using (var vault = Start())
        {
            Ix(vault, "docs metadata");
            Ix(vault, "docs files");
            // Captures the indexed versions before the files change, so that they can be checked
            // afterwards.
            var indexed = vault.Server.Store.FindIndexed(new[] { "/readme.txt", "/reports/q1.txt" }.Select(id => new ObjID { RepositoryConnectionId = "docs", RepositoryItemId = id }));
            File.AppendAllText(vault.Docs("readme.txt"), "more");
            // Moves the write time forward, so the version read from it differs even if the append
            // falls within the same clock tick.
            File.SetLastWriteTimeUtc(vault.Docs("readme.txt"), DateTime.UtcNow.AddSeconds(5));
            File.Delete(vault.Docs("reports/q1.txt"));
            File.WriteAllText(vault.Docs("new.txt"), "new");

            // The versions the server has are checked: one is replaced, one is gone.
            vault.Host.RepositoryConnectorHost.VerifyVersionVisibility(CallContext.Background, VersionVisibilityCheckContext.PotentiallyRemovedObjectsFromIndexing,
                new ObjVerCollection(indexed.Select(o => o.ObjVer).ToList()));
            // Waits until both notifications have arrived before running the indexers.
            Requests(vault, "NotifyIndexers docs Metadata IncrementalChangesAvailable", "NotifyIndexers docs FileDataIndexing IncrementalDestructionsAvailable");
            // The changed readme comes back with a new property value and q1.txt comes back
            // destroyed, both in one batch.
            Assert.Equal(new[] { "0:docs/readme.txt [0=readme.txt 1001=28] files=1", "0:docs/reports/q1.txt destroyed", "docs metadata: 1 batches, 2 entries" }, Ix(vault, "docs metadata"));
            Assert.Equal(new[] { "0:docs/readme.txt file readme.txt", "0:docs/reports/q1.txt destroyed file q1.txt", "docs files: 1 batches, 2 entries" }, Ix(vault, "docs files"));

            // The new file comes with the next crawl, once a day has passed since the last one.
            LogicalTimestamp timestamp = vault.Server.IndexingTimestamps["docs metadata"];
            // The crawler position is JSON nested as a string inside the timestamp JSON, so it is
            // parsed, edited and written back at both levels.
            var state = JObject.Parse(timestamp.Value.String.Timestamp);
            var position = JObject.Parse((string)state["crawlerPosition"]);
            // Moving the last completion a day back lets the refresh period pass, so the next run
            // crawls again.
            position["crawlingCompletedUtc"] = DateTime.UtcNow.AddDays(-1);
            state["crawlerPosition"] = position.ToString();
            timestamp.Value.String.Timestamp = state.ToString();
            string[] crawled = Ix(vault, "docs metadata");
            Assert.Contains("0:docs/new.txt [0=new.txt 1001=3] files=1", crawled);
            // The deletion was already reported, so the new crawl does not repeat q1.txt.
            Assert.DoesNotContain(crawled, e => e.Contains("q1.txt"));
        }
    }

    [Fact]
    public void ConnectorCrawlersListTheConnectionThenReportItsChangesFromTheirSavedPositionsAndTellTheServer()
    {
        // The "mirror" connection needs its own authentication before the start.
        using (var vault = new TestVault(v => v.Server.Execute("setauth mirror ServiceAccount password Account=carol Password=indexer"), true))
        {
            Assert.Equal(new[] { "0:mirror/readme.txt [0=readme.txt 1001=24] files=1", "0:mirror/reports [0=reports] files=0", "0:mirror/reports/q1.txt [0=q1.txt 1001=15] files=1",
                "mirror metadata: 2 batches, 3 entries" }, Ix(vault, "mirror metadata --batch 2"));
            Assert.Equal("mirror metadata: 0 batches, 0 entries", vault.Server.Execute("ix mirror metadata"));

            // Indexers made anew continue from the positions in the timestamp: only the changes come.
            vault.Server.Execute("ext repository Folders mirror invalidate");
            File.AppendAllText(vault.Docs("readme.txt"), "more");
            File.SetLastWriteTimeUtc(vault.Docs("readme.txt"), DateTime.UtcNow.AddSeconds(5));
            File.Delete(vault.Docs("reports/q1.txt"));
            File.WriteAllText(vault.Docs("new.txt"), "new");
            // After the edits, one batch brings the new file, the changed readme, /reports and the
            // destroyed q1.txt.
            Assert.Equal(new[] { "0:mirror/new.txt [0=new.txt 1001=3] files=1", "0:mirror/readme.txt [0=readme.txt 1001=28] files=1", "0:mirror/reports [0=reports] files=0",
                "0:mirror/reports/q1.txt destroyed", "mirror metadata: 1 batches, 4 entries" }, Ix(vault, "mirror metadata"));
            Assert.Equal("mirror metadata: 0 batches, 0 entries", vault.Server.Execute("ix mirror metadata"));

            // Their crawls tell the server of the objects found.
            Assert.Contains(Requests(vault, "0:mirror/new.txt"), r => r.StartsWith("NotifyObjectsChangedInRepository") && r.Contains("0:mirror/reports/q1.txt"));
        }
    }

    [Fact]
    public void AuxiliaryIndexersOfObjectIndexersWithExternalPathsCrawlTheirConnection()
    {
        using (var vault = Start())
        {
            // The crawl covers the connection; the server keeps what lies in the indexer's paths.
            string id = vault.Guid("repository").ToString("N") + "-reports";
            Assert.Equal(new[] { "0:docs/readme.txt [0=readme.txt 1001=24] files=1", "0:docs/reports/q1.txt [0=q1.txt 1001=15] files=1", "docs " + id + ": 1 batches, 2 entries" },
                Ix(vault, "--aux " + id));
            Assert.Contains(vault.Events, e => e.Contains("Auxiliary indexer was unable to locate a repository with id files"));
            // An id with no matching object indexer fails with ArgumentException.
            Assert.Equal("error: ArgumentException: No object indexer other with external paths", vault.Server.Execute("ix --aux other"));
        }
    }
}
