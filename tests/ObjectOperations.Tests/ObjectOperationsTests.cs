/*
 * Tests deleting, undeleting, destroying and locking objects of the "docs" folder connection by
 * sending text commands to the vault's server and comparing the replies. Each test builds a fresh
 * vault through Start, which stores authentication for the service account (carol) and for user 5
 * (alice) before any command runs. Commands without --user therefore act as carol, and those with
 * --user 5 act as alice. A reply holds one line per object, joined with "\n", and a failure reads
 * "error: <exception>: <message>". Files in the docs folder show side effects such as the
 * ".deleted" copy and the ".lock" file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using SampleApplication.Repository;
using Xunit;

/// <summary>
/// Deleting, undeleting and locking objects of the sample folder connection "docs" through the
/// bridge's native entry points (the server stand-in's commands, with native memory from the
/// low-2 GB heap), as the system user (carol) and user 5 (alice).
/// </summary>
public class ObjectOperationsTests
{
    /// <summary>
    /// The vault is returned undisposed, so each caller owns it and must dispose it, as the tests
    /// do with using.
    /// </summary>
    static TestVault Start()
    {
        // The connections load only when the metadata layer is licensed; without it their status
        // is ConnectorFailedToLoad.
        var vault = new TestVault(metadataLayerLicensed: true);
        vault.Server.Execute("setauth docs ServiceAccount password Account=carol Password=indexer");
        vault.Server.Execute("setauth docs 5 password Account=alice Password=secret");
        return vault;
    }

    [Fact]
    public void DeletedObjectsAreMovedAsideUntilUndeletedOrDestroyed()
    {
        using (var vault = Start())
        {
            // The version is read before the delete because undelete answers with the object at
            // this same version.
            string version = vault.Version("readme.txt");
            Assert.Equal("docs:/readme.txt deleted", vault.Server.Execute("delete docs:/readme.txt"));
            // A deleted object stays in the folder under a ".deleted" suffix, and undelete brings
            // it back from that copy.
            Assert.True(File.Exists(vault.Docs("readme.txt.deleted")));
            // The session listing for user 5 no longer shows readme.txt, so the moved-aside copy
            // is hidden.
            Assert.Equal("alice [staff]: /reports/", vault.Server.Execute("session docs 5"));
            Assert.Equal("error: NotFoundException: No file readme.txt", vault.Server.Execute("delete docs:/readme.txt"));

            Assert.Equal("docs:/readme.txt@" + version, vault.Server.Execute("undelete docs:/readme.txt"));
            // The first undelete used up the ".deleted" copy, so a second undelete finds nothing
            // to restore.
            Assert.Equal("error: ConnectorException: No deleted file readme.txt", vault.Server.Execute("undelete docs:/readme.txt"));

            // With --destroy, each object is removed outright and gets its own reply line, in the
            // order requested.
            Assert.Equal("docs:/readme.txt destroyed\ndocs:/reports/q1.txt destroyed", vault.Server.Execute("delete docs:/readme.txt docs:/reports/q1.txt --destroy"));
            // Destroying keeps no ".deleted" copy, so once both files are gone no file remains
            // anywhere under the folder.
            Assert.Empty(Directory.GetFiles(vault.Docs(), "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void LocksAreKeptPerObjectAndUser()
    {
        using (var vault = Start())
        {
            string locked = "docs:/readme.txt@" + vault.Version("readme.txt");
            Assert.Equal(locked, vault.Server.Execute("lock docs:/readme.txt"));
            // Locking again by the user who already holds the lock succeeds and returns the same
            // version.
            Assert.Equal(locked, vault.Server.Execute("lock docs:/readme.txt"));
            Assert.Equal("alice [staff]: /reports/, /readme.txt", vault.Server.Execute("session docs 5"));
            // The lock holder is named in each refusal, and user 5 is refused lock, release,
            // discard and delete alike.
            Assert.Equal("error: AccessDeniedException: readme.txt is locked by carol", vault.Server.Execute("lock docs:/readme.txt --user 5"));
            Assert.Equal("error: AccessDeniedException: readme.txt is locked by carol", vault.Server.Execute("release docs:/readme.txt --user 5"));
            Assert.Equal("error: AccessDeniedException: readme.txt is locked by carol", vault.Server.Execute("discard docs:/readme.txt --user 5"));
            Assert.Equal("error: AccessDeniedException: readme.txt is locked by carol", vault.Server.Execute("delete docs:/readme.txt --user 5"));
            // With --force, another user can discard carol's lock, which is why carol's own
            // release now fails.
            Assert.Equal(locked, vault.Server.Execute("discard docs:/readme.txt --force --user 5"));
            Assert.Equal("error: ConnectorException: readme.txt is not locked", vault.Server.Execute("release docs:/readme.txt"));

            Assert.Equal(locked, vault.Server.Execute("lock docs:/readme.txt --user 5"));
            Assert.Equal(locked, vault.Server.Execute("release docs:/readme.txt --user 5"));
            // The lock is stored as a ".lock" file beside the object, and releasing it removes
            // that file.
            Assert.False(File.Exists(vault.Docs("readme.txt.lock")));
        }
    }

    [Fact]
    public void ResultsOfTheGoodVersionsReachTheServerBeforeTheFirstError()
    {
        using (var vault = Start())
        {
            // The unknown connection 'other' is named first, yet its error comes after the results
            // for the docs objects. The missing docs:/nothing.txt gets no line of its own.
            Assert.Equal("docs:/readme.txt@" + vault.Version("readme.txt") + "\ndocs:/reports/q1.txt@" + vault.Version("reports/q1.txt") + "\nerror: NotFoundException: The repository connection 'other' was not found.",
                vault.Server.Execute("lock other:/x docs:/readme.txt docs:/nothing.txt docs:/reports/q1.txt"));
            // Here the missing file's error is reported and the unknown connection's is not, so
            // only the first error reaches the reply.
            Assert.Equal("docs:/readme.txt deleted\nerror: NotFoundException: No file nothing.txt", vault.Server.Execute("delete docs:/readme.txt docs:/nothing.txt other:/x"));
        }
    }

    [Fact]
    public void CallResultsReachTheListenersAsRemovedUpdatedAndNewObjectsAndFailuresTestTheConnection()
    {
        using (var vault = Start())
        {
            // Events arrive on another thread, so the list is always accessed under its own lock.
            var changes = new List<ObjectEventArgs>();
            vault.Host.RepositoryConnectorHost.ConnectionEvents("docs").ObjectsChanged += (sender, args) => { lock (changes) changes.Add(args); };
            // change(n) waits until at least n events have arrived and returns the nth, or null if
            // the wait ends first.
            Func<int, ObjectEventArgs> change = n => TestVault.Until(() => { lock (changes) return changes.Count; }, count => count >= n) >= n ? changes[n - 1] : null;
            // The ids are joined with spaces, so an empty collection yields "" in the tuples
            // below.
            Func<IReadOnlyCollection<ConnectorCallResult>, string> ids = results => string.Join(" ", results.Select(r => r.OriginalObjVer.RepositoryItemId));

            // A version other than the current one is updated; a removed object of an old version is removed, not updated.
            vault.Server.Execute("lock docs:/readme.txt@1 docs:/reports/q1.txt");
            // Only readme.txt at version 1 is reported here; locking q1's current version brings
            // no change event.
            Assert.Equal(("", "/readme.txt", ""), (ids(change(1).NewObjects), ids(change(1).UpdatedObjects), ids(change(1).RemovedObjects)));
            vault.Server.Execute("delete docs:/readme.txt@1 docs:/nothing.txt");
            Assert.Equal(("", "", "/readme.txt /nothing.txt"), (ids(change(2).NewObjects), ids(change(2).UpdatedObjects), ids(change(2).RemovedObjects)));
            // The removals must also reach the server's store as a single RemoveObjects request
            // listing both ids. That request is recorded asynchronously, so it is polled for.
            Assert.Contains("RemoveObjects 0-docs:/readme.txt 0-docs:/nothing.txt", TestVault.Until(() => { lock (vault.Server.Store.Requests) return vault.Server.Store.Requests.ToList(); }, r => r.Any(l => l.StartsWith("RemoveObjects 0-docs"))));
            vault.Server.Execute("undelete docs:/readme.txt");
            Assert.Equal(("/readme.txt", "", ""), (ids(change(3).NewObjects), ids(change(3).UpdatedObjects), ids(change(3).RemovedObjects)));

            // A call the connection does not answer has it tested and marked unresponsive.
            File.WriteAllText(vault.Docs(FolderConnection.StallFileName), "");
            // The stall file makes the folder connection stop answering, so the call fails instead
            // of hanging.
            Assert.Equal("error: ConnectorException: The folder repository docs did not answer.", vault.Server.Execute("lock docs:/readme.txt"));
            // The connection is tested in the background after the failure, so status is polled
            // until it no longer ends with "Enabled".
            Assert.Equal("docs: NonResponsive (The folder repository docs did not answer.)", TestVault.Until(() => vault.Server.Execute("status docs"), status => !status.EndsWith("Enabled")));
        }
    }
}
