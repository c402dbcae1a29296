/*
 * Runs the object-indexer sample through TestVault with two copies of the indexer application
 * whose definitions differ only in their GUID. The tests check that settings, index calls, destroy
 * calls and refresh requests stay apart through an id that joins the application's GUID to the
 * indexer name documents. Start prepares that vault and two objects, Id builds the scoped id, and
 * Index reads the index.json file that each application's indexer writes into its own folder. The
 * tests drive the host both directly and through server commands, whose replies are compared as
 * strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using Newtonsoft.Json.Linq;
using ServerStandIn;
using Xunit;

public class ObjectIndexerTests
{
    /// <summary>
    /// This is the GUID given to the copied application; Id and the expected request lines both
    /// depend on it.
    /// </summary>
    const string OtherGuid = "1E0C6A35-8C3B-4E0B-9A41-2F6D5B7C9E11";

    /// <summary>
    /// A vault with a second copy of the indexer application (same indexer id, another GUID)
    /// and two objects.
    /// </summary>
    static TestVault Start() => new TestVault(v =>
    {
        // A try from the README's start command leaves its index in the build's application folder.
        File.Delete(Path.Combine(v.Folder, "apps", "indexer", "index.json"));
        // The copy lives under more rather than apps, so its definition is read with a separate
        // ReadAll and Index looks for it there.
        string copy = Path.Combine(v.Folder, "more", "indexer2");
        Directory.CreateDirectory(copy);
        foreach (string file in Directory.GetFiles(Path.Combine(v.Folder, "apps", "indexer")))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        string definition = Path.Combine(copy, "application.json");
        // Replacing the GUID string in the copy's definition gives the same indexer a separate
        // scope.
        File.WriteAllText(definition, File.ReadAllText(definition).Replace("666DCC1C-0AE5-4BCE-82E6-FA1FD4CAC14F", OtherGuid));
        v.Server.Definitions.AddRange(ApplicationDefinition.ReadAll(Path.Combine(v.Folder, "more")));
        // Object 0:1 has version 3 and property 0 set, while object 0:2 keeps its defaults.
        v.Server.Store.Objects.Add(new VaultObject { Type = 0, ID = 1, Version = 3, Properties = { [0] = "Report" } });
        v.Server.Store.Objects.Add(new VaultObject { Type = 0, ID = 2 });
    });

    /// <summary>
    /// The N format gives 32 hex digits without dashes, the same form that the request expectations
    /// build by hand from OtherGuid.
    /// </summary>
    static string Id(TestVault vault, string application) => vault.Guid(application).ToString("N") + "-documents";

    static JObject Index(TestVault vault, string application) =>
        JObject.Parse(File.ReadAllText(Path.Combine(vault.Folder, application == "indexer" ? "apps" : "more", application, "index.json")));

    [Fact]
    public void IndexerConfigurationsAreScopedPerApplicationWithTheHostsFixedFlags()
    {
        using (var vault = Start())
        {
            var host = vault.Host.GetServiceHost<ObjectIndexerServiceHost>();
            var settings = host.GetObjectIndexerConfigurations();
            // One configuration comes back per application, with the apps copy first.
            Assert.Equal(new[] { Id(vault, "indexer"), Id(vault, "indexer2") }, settings.Select(s => s.IndexerId));
            foreach (var s in settings)
            {
                // Both configurations carry the same flags from the shared definition, including
                // the flags that the host fixes.
                Assert.True(s.ReindexAfterObjectsChanged);
                Assert.False(s.IndexCheckedOutObjects);
                Assert.False(s.ReindexFileChangesOnly);
                Assert.True(s.IndexDocumentVault && s.IndexManagedObjects && s.ReindexAfterObjectDestroyed);
                Assert.Equal(new[] { "files/reports" }, s.ExternalRepositoryPaths.Select(f => f.Info.ExternalViewID.RepositoryConnectionId + "/" + f.Info.ExternalViewID.RepositoryItemId));
                Assert.Equal("reports/drafts", s.ExternalRepositoryPathsToExclude.Single().Info.ExternalViewID.RepositoryItemId);
                Assert.Equal(new[] { "pdf", "docx" }, s.RequiredFileExtensions.Select(e => e.Value));
                Assert.Equal(168u, s.FullReindexIntervalInHours);
            }

            // The server reads the same settings through the bridge.
            string[] lines = vault.Server.Execute("indexers").Split('\n');
            // Each of the two lines describes one configuration; the second belongs to the copy,
            // and its host-fixed flags are marked (fixed).
            Assert.Equal(2, lines.Length);
            // The server prints excluded paths with the connection id in front of the item id,
            // which gives files/reports/drafts here.
            Assert.StartsWith("IndexerId=" + Id(vault, "indexer2") + " IndexDocumentVault=True ExternalRepositoryPaths=[files/reports] ExternalRepositoryPathsToExclude=[files/reports/drafts] ObjectTypeFilter=[0]", lines[1]);
            Assert.Contains("ReindexAfterObjectsChanged=True (fixed) ReindexAfterObjectDestroyed=True IndexCheckedOutObjects=False (fixed)", lines[1]);
            Assert.EndsWith("RequiredFileExtensions=[pdf,docx] IgnoredFileExtensions=[tmp] QuickReindexIntervalInHours=4 FullReindexIntervalInHours=168", lines[1]);
        }
    }

    [Fact]
    public void IndexObjectsReachesTheIndexerOfTheScopedIdWithTheLatestVersions()
    {
        using (var vault = Start())
        {
            // Object 0:2 has no version set and is passed on as version 1.
            Assert.Equal("0:1 version 3 0:2 version 1 passed to " + Id(vault, "indexer2"), vault.Server.Execute("index " + Id(vault, "indexer2") + " 0:1 0:2"));
            var index = Index(vault, "indexer2");
            Assert.Equal(3, (int)index["0:1"]["Version"]);
            Assert.Equal("Report", (string)index["0:1"]["Properties"]["0"]);
            Assert.NotNull(index["0:2"]);
            // The first application's index file was never created, so only the indexer of the
            // scoped id received the objects.
            Assert.False(File.Exists(Path.Combine(vault.Folder, "apps", "indexer", "index.json")));

            // An unknown id is refused: the lookup in the error path throws again.
            foreach (string id in new[] { "documents", vault.Guid("sample").ToString("N") + "-documents" })
            {
                // A bare indexer name and an id scoped by the sample application's GUID are both
                // refused with the same error.
                Assert.Equal("error: ArgumentException: Invalid indexer id", vault.Server.Execute("index " + id + " 0:1"));
            }
            // Every event the vault logged mentions the intelligent metadata layer, so these calls
            // add no events of another kind.
            Assert.All(vault.Events, e => Assert.Contains("intelligent metadata layer", e));
        }
    }

    [Fact]
    public void DestroyedObjectsLeaveTheIndexAndAPluginFailureIsReportedByTheServer()
    {
        using (var vault = Start())
        {
            string id = Id(vault, "indexer");
            vault.Server.Execute("index " + id + " 0:1 0:2");
            // Only 0:1 leaves the index, and 0:2 stays.
            Assert.Equal("0:1 passed to " + id + " as destroyed", vault.Server.Execute("destroyed " + id + " 0:1"));
            Assert.Equal(new[] { "0:2" }, Index(vault, "indexer").Properties().Select(p => p.Name));

            // 0:1 is no longer indexed: the indexer throws and removes nothing.
            string answer = vault.Server.Execute("destroyed " + id + " 0:2 0:1");
            // The indexer's exception reaches the caller inside the server's error text, which
            // names the application.
            Assert.Contains("Server Error Object Indexer Sample Application: System.Collections.Generic.KeyNotFoundException: Object 0:1 is not in index documents", answer);
            Assert.NotNull(Index(vault, "indexer")["0:2"]);
            // An id whose prefix is not an application GUID gets the same refusal as in the index
            // test.
            Assert.Equal("error: ArgumentException: Invalid indexer id", vault.Server.Execute("destroyed x-documents 0:2"));
        }
    }

    [Fact]
    public void ApplicationsRequestIndexerResetsAndRefreshesWithIdsScopedByTheirGuid()
    {
        using (var vault = Start())
        {
            // This local helper sends an extension-method call to instance inst of indexer2's
            // ObjectIndexer service, with the input placed after the method name.
            string Ext(string method, string input = "") => vault.Server.Execute("ext indexer2 ObjectIndexer inst " + method + " " + input);
            Assert.Equal("requested", Ext("optionschange", "files"));
            Assert.Equal("requested", Ext("structurechange", "files"));
            // The application passes short indexer names, and the expected lines show each one
            // prefixed with the caller's GUID.
            Ext("reset", "documents");
            Ext("refresh");
            Ext("resetrefresh", "documents other");
            // This is the expected GUID prefix: OtherGuid without dashes, in lower case.
            string other = OtherGuid.Replace("-", "").ToLowerInvariant();
            var expected = new List<string>
            {
                "RequestObjectIndexerStateReset " + other + "-documents",
                "RequestRefreshObjectIndexers",
                "RequestObjectIndexerRefreshAndReset " + other + "-documents " + other + "-other",
                "NotifyIndexingOptionsChange files",
                "NotifyVaultStructureChange"
            };
            // The two notifications run in the background.
            TestVault.Until(() => vault.Server.Store.Requests.Count, count => count >= expected.Count);
            // Both lists are sorted before comparing, because the background notifications can be
            // recorded in any order relative to the requests.
            Assert.Equal(expected.OrderBy(r => r), vault.Server.Execute("requests").Split('\n').OrderBy(r => r));
            // The three direct requests are recorded in the order they were called.
            Assert.Equal(expected.Take(3), vault.Server.Store.Requests.Where(r => r.StartsWith("Request")));
        }
    }
}
