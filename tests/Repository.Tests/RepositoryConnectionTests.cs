/*
 * Tests the repository connector host's handling of its sample folder connections. It covers
 * opening at start and dropping at stop, status reporting, marking connections that stop
 * answering, invalidation and reinitialization, per-user session pooling, and shared or
 * service-account authentication. Tests act both through the server's text commands and directly
 * on the host. Open builds a call context for a user and gets a context for "docs", whose
 * session's Number identifies the pooled session instance. Told polls the store's request log
 * because notifications are recorded on other threads. One test reaches the host's private
 * connection cache through reflection to record failures with chosen times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using SampleApplication.Repository;
using Xunit;

/// <summary>
/// The repository connector host with the sample folder connections "docs" (users alice, bob,
/// carol; pinged every 2 s, 1 s timeout) and "archive" (declared, disabled).
/// </summary>
public class RepositoryConnectionTests
{
    /// <summary>
    /// The sample's repository service, failing to create its connections.
    /// </summary>
    sealed class FailingToCreate : IRepositoryConnectorService
    {
        /// <summary>
        /// Every member except connection creation is forwarded to this wrapped service, so the ids
        /// and identity still match the real service.
        /// </summary>
        readonly IRepositoryConnectorService service;

        public FailingToCreate(IRepositoryConnectorService service) => this.service = service;

        public Guid Guid => this.service.Guid;

        public string Name => this.service.Name;

        public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool includeDisabled) => this.service.GetRepositoryConnectionIds(operationContext, includeDisabled);

        /// <summary>
        /// Creating any connection throws, so a reload through this service fails for each
        /// connection id.
        /// </summary>
        public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId) => throw new InvalidOperationException("The connector failed.");
    }

    static RepositoryConnectorHost Host(TestVault vault) => vault.Host.RepositoryConnectorHost;

    /// <summary>
    /// Throws instead of returning a context when the connection is disabled, unknown or marked
    /// unresponsive, as the tests below expect.
    /// </summary>
    static RepositoryConnectorContext Open(TestVault vault, CallInformation user) => Host(vault).GetContext(Host(vault).CreateCallContext(user), "docs");

    static RepositoryConnectorContext Open(TestVault vault, int user) => Open(vault, new CallInformation { UserID = user });

    /// <summary>
    /// The sample's sessions are FolderSession instances. Equal numbers mean the pool handed back
    /// the same session object.
    /// </summary>
    static int Number(RepositoryConnectorContext context) => ((FolderSession)context.Session).Number;

    /// <summary>
    /// How often the server was told that the indexing options of docs changed, once at least as often as given.
    /// </summary>
    static int Told(TestVault vault, int atLeast)
    {
        var requests = vault.Server.Store.Requests;
        // The count is taken under the requests lock because the store appends to it from other
        // threads. Callers compare the returned count exactly, so an extra notification also fails
        // their assertion.
        return TestVault.Until(() => { lock (requests) return requests.Count(r => r == "NotifyIndexingOptionsChange docs"); }, n => n >= atLeast);
    }

    [Fact]
    public void ConnectionsOpenAtStartAndAreDroppedAtStop()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            var host = Host(vault);
            // Given an empty set of connection ids, every open connection is reported, here docs
            // and mirror; archive is disabled and never opened.
            Assert.Equal(new[] { "docs", "mirror" }, host.FindRemovedConnections(new HashSet<string>()).OrderBy(c => c));
            vault.Server.Stop();
            Assert.Empty(host.FindRemovedConnections(new HashSet<string>()));
            Assert.Equal(ConnectionState.Disabled, host.GetConnectionStatus("docs").State);
            // The server is told exactly once during start-up, and stopping adds no further
            // notification.
            Assert.Equal(1, Told(vault, 1));
            // Only the warning that docs is indexed without the indexer user's authentication.
            Assert.All(vault.Events, e => Assert.Contains("the indexer user has not been authenticated", e));
        }
    }

    [Fact]
    public void StatusTellsEnabledDisabledUndefinedAndWithoutHostFailedToLoad()
    {
        using (var vault = new TestVault())
        {
            // Without the metadata layer licensed, both the status command and the extension's own
            // status command report ConnectorFailedToLoad.
            Assert.Equal("docs: ConnectorFailedToLoad", vault.Server.Execute("status docs"));
            Assert.Equal("ConnectorFailedToLoad", vault.Server.Execute("ext repository Folders docs status"));
        }
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            // Without a name, status lists every connection on its own line in no fixed order, so
            // the lines are sorted before comparing.
            Assert.Equal(new[] { "docs: Enabled", "mirror: Enabled" }, vault.Server.Execute("status").Split('\n').OrderBy(c => c));
            Assert.Equal("archive: Disabled", vault.Server.Execute("status archive"));
            Assert.Equal("other: Undefined", vault.Server.Execute("status other"));
            Assert.Equal("Disabled", vault.Server.Execute("ext repository Folders archive status"));
            // A disabled connection refuses contexts with AccessDeniedException, while an unknown
            // one throws NotFoundException.
            Assert.ThrowsAny<AccessDeniedException>(() => Host(vault).GetContext(Host(vault).CreateCallContext(new CallInformation()), "archive"));
            Assert.Throws<NotFoundException>(() => Host(vault).GetContext(Host(vault).CreateCallContext(new CallInformation()), "other"));
        }
    }

    [Fact]
    public void AConnectionThatStopsAnsweringIsMarkedUntilItAnswersAgainAndTheLatestFailureCounts()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            string stall = vault.Docs(FolderConnection.StallFileName);
            File.WriteAllText(stall, "");
            // The stall file makes the first open fail with ErrorType.ConnectorFailed.
            Assert.Equal(ErrorType.ConnectorFailed, Assert.ThrowsAny<ConnectorException>(() => Open(vault, 5)).ErrorType);
            // The failure has the connection pinged in the background, where it does not answer either.
            Assert.Equal("docs: NonResponsive (The folder repository docs did not answer.)", TestVault.Until(() => vault.Server.Execute("status docs"), status => !status.EndsWith("Enabled")));
            // Marking the connection unresponsive notifies the server once.
            Assert.Equal(1, Told(vault, 1));
            // While the connection is marked, opening is refused with AccessDeniedException rather
            // than failing as ConnectorFailed again.
            Assert.ThrowsAny<AccessDeniedException>(() => Open(vault, 5));
            Assert.Contains(vault.Events, e => e.Contains("Repository Sample Application: Documents (docs): ") && e.Contains("did not answer"));

            // Looked up after its period, the connection is pinged again and answers.
            File.Delete(stall);
            Assert.Equal("docs: Enabled", TestVault.Until(() => vault.Server.Execute("status docs"), status => status.EndsWith("Enabled")));
            // The connection's recovery is a second notification to the server.
            Assert.Equal(2, Told(vault, 2));

            // Of two failures the later one is kept, whichever is recorded last; only the first tells the server.
            object cache = typeof(RepositoryConnectorHost).GetField("connections", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Host(vault));
            // The method's result is compared through ToString as New, None or Updated.
            MethodInfo update = cache.GetType().GetMethod("UpdateUnresponsiveConnectionStatus", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each call records a failure for docs, timed the given number of seconds from now,
            // with the given reason.
            Func<int, string, string> fail = (seconds, reason) => update.Invoke(cache, new[] { "docs",
                Activator.CreateInstance(cache.GetType().GetNestedType("UnresponsiveConnection", BindingFlags.NonPublic), DateTime.UtcNow.AddSeconds(seconds), reason) }).ToString();
            // After the recovery, nothing is recorded for docs, so the failure at +60 s is New.
            Assert.Equal("New", fail(60, "later"));
            // A failure at +30 s is earlier than the kept +60 s one and changes nothing.
            Assert.Equal("None", fail(30, "earlier"));
            // The +90 s failure is later, so it replaces the kept one and its reason shows in the
            // status.
            Assert.Equal("Updated", fail(90, "latest"));
            Assert.Equal("docs: NonResponsive (latest)", vault.Server.Execute("status docs"));
        }
    }

    [Fact]
    public void InvalidationRecreatesOrDropsAndReinitializationTearsDownWhatIsGone()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            int pooled;
            using (var context = Open(vault, 5))
            {
                pooled = Number(context);
                // Closing hands the session back to the connection's pool, so its number could be
                // handed out again.
                context.Close();
            }
            // "invalidate drop" removes the connection and leaves it disabled, while a plain
            // invalidate recreates it.
            Assert.Equal("dropped", vault.Server.Execute("ext repository Folders docs invalidate drop"));
            Assert.Equal("docs: Disabled", vault.Server.Execute("status docs"));
            Assert.Equal("recreated", vault.Server.Execute("ext repository Folders docs invalidate"));
            Assert.Equal("docs: Enabled", vault.Server.Execute("status docs"));
            using (var context = Open(vault, 5))
            {
                // The recreated connection starts with an empty pool, so the session closed
                // earlier is not reused.
                Assert.NotEqual(pooled, Number(context));
            }
            // Dropping and recreating both notify the server, and this count is the baseline for
            // the reload below.
            int told = Told(vault, 2);

            // The service's connections loaded again, failing, leave those already open working.
            var service = vault.Host.Applications.SelectMany(a => a.Value.Services).OfType<IRepositoryConnectorService>().Single();
            // This reload fails for docs, yet the connection already open stays Enabled.
            Host(vault).CreateConnectionsFromService(vault.Server.Vault, new RemoteHandle<IService>(new FailingToCreate(service), null), null);
            Assert.Equal("docs: Enabled", vault.Server.Execute("status docs"));

            // A working connection that cannot be recreated is dropped, and the server told so.
            string definition = Path.Combine(vault.Folder, "apps", "repository", "application.json");
            // Removing the Root setting from the definition makes docs fail to load on reinit, so
            // the working connection is dropped.
            File.WriteAllText(definition, File.ReadAllText(definition).Replace("\"Root\": \"docs\",", ""));
            vault.Server.Execute("reinit");
            Assert.Equal("docs: Disabled", vault.Server.Execute("status docs"));
            Assert.Equal(told + 1, Told(vault, told + 1));
            Assert.Contains(vault.Events, e => e.Contains("Reloading repository failed."));

            // Renaming the key removes docs from the definition, so after reinit it is no longer
            // declared at all.
            File.WriteAllText(definition, File.ReadAllText(definition).Replace("\"docs\":", "\"gone\":"));
            vault.Server.Execute("reinit");
            Assert.Equal("docs: Undefined", vault.Server.Execute("status docs"));
        }
    }

    [Fact]
    public void SessionsArePooledPerUserAuthenticatedWithKeptDataAndUsersAssociated()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            // Opened with the data given; the connector's refreshed data is kept for the user, who is associated with the account and its groups.
            Assert.Equal("alice [staff]: /reports/, /readme.txt", vault.Server.Execute("session docs 5 password Account=alice Password=secret"));
            var kept = vault.Server.Store.FindAuthentication(5, ExtensionAuthenticationSpecialUserType.None, "docs");
            Assert.Equal("alice", kept.LoginAccount);
            // LastLogin is added by the connector, and the kept data is this refreshed output
            // rather than the data that was given.
            Assert.Equal(new[] { "Account", "Password", "LastLogin" }, kept.Data.Output.Select(v => v.Name));
            var association = Assert.Single(vault.Server.Store.UserAssociations);
            Assert.Equal("5 docs alice staff", string.Join(" ", association.UserId, association.ConnectionId, association.User.RepositorySubjectName, Assert.Single(association.Groups).RepositorySubjectName));

            // Ten idle sessions of a user are kept, with the kept data; an invalidation disposes them and those still in use.
            var first = Enumerable.Range(0, 11).Select(i => Open(vault, 5)).ToList();
            Assert.All(first, c => Assert.Equal("alice", ((FolderSession)c.Session).Account));
            first.ForEach(c => c.Close());
            var second = Enumerable.Range(0, 11).Select(i => Open(vault, 5)).ToList();
            // Only ten idle sessions per user are kept, so reopening eleven reuses ten of the
            // closed ones.
            Assert.Equal(10, second.Select(Number).Intersect(first.Select(Number)).Count());
            vault.Server.Execute("ext repository Folders docs invalidate");
            // These sessions were in use during the invalidation, and closing them afterwards does
            // not return them to any pool.
            second.ForEach(c => c.Close());
            using (var context = Open(vault, 5))
            {
                Assert.DoesNotContain(Number(context), second.Select(Number));
            }

            // Kept data that the connector refuses is removed.
            vault.Server.Execute("setauth docs 9 password Account=alice Password=wrong");
            // The connector rejects the wrong password, and the failed session removes user 9's
            // kept data.
            Assert.Equal("error: AuthenticationFailedException: Invalid credentials for alice", vault.Server.Execute("session docs 9"));
            Assert.Null(vault.Server.Store.FindAuthentication(9, ExtensionAuthenticationSpecialUserType.None, "docs"));
        }
    }

    [Fact]
    public void UsersWithoutOwnDataShareTheVaultsAndSystemUsersRunAsTheServiceAccount()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            // With no vault-wide data stored yet, a user without own data gets an anonymous
            // session.
            Assert.StartsWith("anonymous", vault.Server.Execute("session docs 6"));
            vault.Server.Execute("setauth docs Vault password Account=bob Password=shared");
            vault.Server.Execute("setauth docs ServiceAccount password Account=carol Password=indexer");
            vault.Server.Execute("setauth docs 5 password Account=alice Password=secret");
            Assert.StartsWith("alice", vault.Server.Execute("session docs 5"));
            // User 6 has no data of its own, so the vault-wide account bob is used.
            Assert.StartsWith("bob", vault.Server.Execute("session docs 6"));
            // The connector host's own calls run as the service account carol.
            Assert.StartsWith("carol", vault.Server.Execute("session docs ConnectorHost"));
            using (var six = Open(vault, 6))
            using (var seven = Open(vault, 7))
            using (var background = Open(vault, new CallInformation { UserID = -1, SpecialUserType = ExtensionAuthenticationSpecialUserType.ServiceAccount }))
            {
                Assert.Equal(new[] { "bob", "bob", "carol" }, new[] { six, seven, background }.Select(c => ((FolderSession)c.Session).Account));
                six.Close();
                using (var eight = Open(vault, 8))
                {
                    // User 8 shares the vault-wide data with user 6, so it receives the session
                    // that six returned to the pool.
                    Assert.Equal(Number(six), Number(eight));
                }
            }
        }
    }

    [Fact]
    public void TermsComeFromTheConnectionsThesaurus()
    {
        using (var vault = new TestVault(metadataLayerLicensed: true))
        {
            Assert.Equal("document", vault.Server.Execute("ext repository Folders docs terms"));
            // A term followed by "sub" yields its narrower terms, and followed by "super" yields
            // its broader term.
            Assert.Equal("report, memo", vault.Server.Execute("ext repository Folders docs terms document sub"));
            Assert.Equal("report", vault.Server.Execute("ext repository Folders docs terms invoice super"));
            // The disabled archive connection yields no terms, just an empty reply.
            Assert.Equal("", vault.Server.Execute("ext repository Folders archive terms"));
        }
    }
}
