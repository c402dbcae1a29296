/*
 * Runs WOPI scenarios against one Site that every test in the class shares through IClassFixture,
 * so each test works on documents with its own names. A test opens a document as a user through
 * Site.Open, which yields a token and a WopiSrc. It then calls file, lock, container and bootstrap
 * endpoints and checks status codes, WOPI headers and JSON fields. The lock tests follow one lock
 * value through LOCK, PUT, REFRESH_LOCK, a relock with X-WOPI-OldLock and UNLOCK, and expect 409
 * with the current lock in X-WOPI-Lock on a mismatch. The container tests reach the root container
 * through the ecosystem pointer and walk children and ancestry from there.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GARTANO.Tests.Site;

namespace GARTANO.Tests
{
    public class WopiTests : IClassFixture<Site>
    {
        private readonly Site site;

        public WopiTests(Site site) { this.site = site; }

        private string RootContainer(JObject opened)
        {
            // Takes two hops: the file's ecosystem_pointer gives the ecosystem URL, and that URL's
            // root_container_pointer gives the root container's URL.
            var ecosystem = (string)Json(site.Send("GET", Under(Src(opened), "ecosystem_pointer")))["Url"];
            return (string)Json(site.Send("GET", Under(ecosystem, "root_container_pointer")))["ContainerPointer"]["Url"];
        }

        [Fact]
        public void CheckFileInfoAndGetFile()
        {
            var src = Src(site.Open("alice", "info.txt", "hello v1"));
            var info = Json(site.Send("GET", src));
            // Size is 8 for the 8 bytes of "hello v1". The opener sees UserCanWrite false and
            // ReadOnly true, and its UserId equals the OwnerId.
            Assert.Equal(new object[] { "info.txt", 8L, false, true }, new object[] { (string)info["BaseFileName"], (long)info["Size"], (bool)info["UserCanWrite"], (bool)info["ReadOnly"] });
            Assert.Equal((string)info["UserId"], (string)info["OwnerId"]);
            var file = site.Send("GET", Under(src, "contents"));
            Assert.Equal("hello v1", file.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
            // The X-WOPI-ItemVersion header of GetFile must match the Version that CheckFileInfo
            // reported.
            Assert.Equal((string)info["Version"], Header(file, "X-WOPI-ItemVersion"));
        }

        [Fact]
        public void LockPutFileRefreshRelockAndUnlock()
        {
            var src = Src(site.Open("alice", "edit.txt", "hello v1"));
            // The same lock L1 must be sent with the PUT and with REFRESH_LOCK. The relock swaps
            // L1 for L2 by passing the old lock in X-WOPI-OldLock, so UNLOCK must then use L2.
            Assert.Equal(200, (int)site.Post(src, "LOCK", "L1").StatusCode);
            Assert.Equal(200, (int)site.Post(Under(src, "contents"), "PUT", "L1", "hello v2").StatusCode);
            Assert.Equal("hello v2", site.Send("GET", Under(src, "contents")).Content.ReadAsStringAsync().Result);
            Assert.Equal(200, (int)site.Post(src, "REFRESH_LOCK", "L1").StatusCode);
            Assert.Equal(200, (int)site.Send("POST", src, null, "X-WOPI-Override", "LOCK", "X-WOPI-OldLock", "L1", "X-WOPI-Lock", "L2").StatusCode);
            Assert.Equal(200, (int)site.Post(src, "UNLOCK", "L2").StatusCode);
            // checked in again: another user may lock it
            Assert.Equal(200, (int)site.Post(Src(site.Open("bob", "edit.txt")), "LOCK", "B1").StatusCode);
        }

        [Fact]
        public void LockConflictsAnswerTheCurrentLock()
        {
            var src = Src(site.Open("alice", "conflict.txt", "x"));
            // L1 is taken first. Each request below carries a different lock, either L2 or L3 as
            // the new lock or L2 as the old one, and each must answer 409 naming L1.
            site.Post(src, "LOCK", "L1");
            foreach (var response in new[] {
                site.Post(src, "LOCK", "L2"), site.Post(Under(src, "contents"), "PUT", "L2", "y"), site.Post(src, "REFRESH_LOCK", "L2"),
                site.Send("POST", src, null, "X-WOPI-Override", "LOCK", "X-WOPI-OldLock", "L2", "X-WOPI-Lock", "L3"), site.Post(src, "UNLOCK", "L2") })
            {
                Assert.Equal(409, (int)response.StatusCode);
                Assert.Equal("L1", Header(response, "X-WOPI-Lock"));
            }
            // After an UNLOCK with the right lock the document holds no lock, so refreshing even
            // L1 is a conflict.
            Assert.Equal(200, (int)site.Post(src, "UNLOCK", "L1").StatusCode);
            Assert.Equal(409, (int)site.Post(src, "REFRESH_LOCK", "L1").StatusCode);
        }

        [Fact]
        public void ConcurrentRequestsKeepTheirUser()
        {
            var users = new[] { "alice", "bob" };
            var srcs = users.Select(user => Src(site.Open(user, "both.txt", "x"))).ToArray();
            // Sends 40 requests over 8 threads, alternating between the two users' tokens. Each
            // answer must name the user of its own token, so one request's user must not carry
            // over into another.
            var seen = Enumerable.Range(0, 40).AsParallel().WithDegreeOfParallelism(8).Select(i => (string)Json(site.Send("GET", srcs[i % 2]))["UserFriendlyName"] == users[i % 2]);
            Assert.All(seen, Assert.True);
        }

        [Fact]
        public void ConcurrentLocksOfADocumentGrantOne()
        {
            // Each of eight rounds races two LOCK requests with different lock values on a fresh
            // document; sorted, the status codes must be exactly one 200 and one 409.
            for (var i = 0; i < 8; i++)
            {
                // Maps each lock value to its own token for the same file, so the two requests
                // differ only in token and lock.
                var srcs = new[] { "L1", "L2" }.ToDictionary(l => l, l => Src(site.Open("alice", $"race{i}.txt", "x")));
                Assert.Equal(new[] { 200, 409 }, srcs.AsParallel().WithDegreeOfParallelism(2).Select(s => (int)site.Post(s.Value, "LOCK", s.Key).StatusCode).OrderBy(c => c));
            }
        }

        [Fact]
        public void DocumentCheckedOutToAnotherUserRefusesWrites()
        {
            // A lock taken by one user checks the document out to that user. Another user's PUT
            // then fails with 409 even when it sends the same lock value, and X-WOPI-Lock carries
            // the locking user's name instead of a lock value.
            site.Post(Src(site.Open("bob", "bobs.txt", "x")), "LOCK", "B1");
            var src = Src(site.Open("alice", "bobs.txt"));
            var put = site.Post(Under(src, "contents"), "PUT", "B1", "y");
            Assert.Equal(409, (int)put.StatusCode);
            Assert.Equal("bob", Header(put, "X-WOPI-Lock"));
        }

        [Fact]
        public void EcosystemAndRootContainer()
        {
            var opened = site.Open("alice", "eco.txt", "x");
            var ecosystem = (string)Json(site.Send("GET", Under(Src(opened), "ecosystem_pointer")))["Url"];
            // The ecosystem resource itself answers an empty JSON object.
            Assert.Equal("{}", site.Send("GET", ecosystem).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
            var root = Json(site.Send("GET", Under(ecosystem, "root_container_pointer")));
            Assert.Equal("Documents", (string)root["ContainerPointer"]["Name"]);
            // The root container is named Documents, and its URL lies under /wopi.ashx/containers/
            // on the site.
            Assert.StartsWith(site.Url + "/wopi.ashx/containers/", (string)root["ContainerPointer"]["Url"]);
        }

        [Fact]
        public void BootstrapAndGetNewAccessToken()
        {
            var opened = site.Open("alice", "boot.txt", "x");
            var bootstrapper = site.Url + "/wopi.ashx/wopibootstrapper";
            // The bootstrapper takes the access token as a Bearer Authorization header together
            // with X-ComputerName, X-SessionID and X-ServerAddress; a GET without these headers
            // answers 404.
            var headers = new[] { "Authorization", "Bearer " + opened["AccessToken"], "X-ComputerName", "pc", "X-SessionID", "s", "X-ServerAddress", site.Url };
            Assert.Equal(404, (int)site.Send("GET", bootstrapper).StatusCode);
            Assert.Equal("alice", (string)Json(site.Send("GET", bootstrapper, null, headers))["Bootstrap"]["SignInName"]);
            // GET_NEW_ACCESS_TOKEN is sent as a POST ecosystem operation that names the WopiSrc,
            // and the renewed token must open that same file.
            var renewed = Json(site.Send("POST", bootstrapper, null, headers.Concat(new[] { "X-WOPI-EcosystemOperation", "GET_NEW_ACCESS_TOKEN", "X-WOPI-WopiSrc", (string)opened["WopiSrc"] }).ToArray()));
            var token = (string)renewed["AccessTokenInfo"]["AccessToken"];
            Assert.Equal("boot.txt", (string)Json(site.Send("GET", opened["WopiSrc"] + "?access_token=" + token))["BaseFileName"]);
        }

        [Fact]
        public void AccessNeedsAValidTokenForThePathAndOnlyKnownOperations()
        {
            var opened = site.Open("alice", "access.txt", "x");
            var other = site.Open("alice", "other.txt", "y");
            // Each of these must answer 401: an unknown token, a token issued for another file,
            // and a valid token on a WopiSrc with a character appended, which shows that a token
            // is bound to the exact path.
            Assert.Equal(401, (int)site.Send("GET", opened["WopiSrc"] + "?access_token=bogus").StatusCode);
            Assert.Equal(401, (int)site.Send("GET", other["WopiSrc"] + "?access_token=" + opened["AccessToken"]).StatusCode);
            Assert.Equal(401, (int)site.Send("GET", opened["WopiSrc"] + "0?access_token=" + opened["AccessToken"]).StatusCode);
            // Overrides that the site does not implement answer 501.
            Assert.Equal(501, (int)site.Post(Src(opened), "PUT_RELATIVE").StatusCode);
            Assert.Equal(501, (int)site.Post(Src(opened), "RENAME_FILE").StatusCode);
            // tokens minted while the vault's session timeout is 0 minutes have expired on arrival
            var index = Path.Combine(site.Root, "App_Data", "vault.json");
            var vault = JObject.Parse(File.ReadAllText(index));
            // Edits the vault index on disk by replacing the text "SessionTimeout": -1 with 0.
            // This relies on JObject.ToString writing a space after the colon, and the finally
            // block restores -1 so that later tests on the shared site see the original value.
            File.WriteAllText(index, vault.ToString().Replace("\"SessionTimeout\": -1", "\"SessionTimeout\": 0"));
            try
            {
                // A token minted while the timeout is 0 must be refused at once with 401.
                Assert.Equal(401, (int)site.Send("GET", Src(site.Open("alice", "access.txt"))).StatusCode);
            }
            finally
            {
                File.WriteAllText(index, File.ReadAllText(index).Replace("\"SessionTimeout\": 0", "\"SessionTimeout\": -1"));
            }
        }

        [Fact]
        public void CheckContainerInfoAndEnumerateChildren()
        {
            // Opening Folder/child.txt puts the folder under the root, so the root's children
            // include a container named Folder that holds only child.txt, 1 byte long.
            var root = RootContainer(site.Open("alice", "Folder/child.txt", "x"));
            Assert.Equal("Documents", (string)Json(site.Send("GET", root))["Name"]);
            var folder = Json(site.Send("GET", Under(root, "children")))["ChildContainers"].Single(c => (string)c["Name"] == "Folder");
            Assert.Equal("Folder", (string)Json(site.Send("GET", (string)folder["Url"]))["Name"]);
            var file = Json(site.Send("GET", Under((string)folder["Url"], "children")))["ChildFiles"].Single();
            Assert.Equal(new object[] { "child.txt", 1L }, new object[] { (string)file["Name"], (long)file["Size"] });
            Assert.Equal("child.txt", (string)Json(site.Send("GET", (string)file["Url"]))["BaseFileName"]);
        }

        [Fact]
        public void EnumerateAncestorsOfContainersAndFiles()
        {
            var opened = site.Open("alice", "Outer/Inner/deep.txt", "x");
            // Ancestry lists containers from the root down to the direct parent, without the item
            // itself. For the inner folder the list stops at Outer, and for the root it is empty.
            var ancestors = Json(site.Send("GET", Under(Src(opened), "ancestry")))["AncestorsWithRootFirst"];
            Assert.Equal(new[] { "Documents", "Outer", "Inner" }, ancestors.Select(a => (string)a["Name"]));
            var inner = (string)ancestors.Last()["Url"];
            Assert.Equal(new[] { "Documents", "Outer" }, Json(site.Send("GET", Under(inner, "ancestry")))["AncestorsWithRootFirst"].Select(a => (string)a["Name"]));
            Assert.Empty(Json(site.Send("GET", Under(RootContainer(opened), "ancestry")))["AncestorsWithRootFirst"]);
        }

        [Fact]
        public void CreateChildFileTakesAFreeNameOrAnswersConflict()
        {
            var folder = (string)Json(site.Send("GET", Under(Src(site.Open("alice", "New/old.txt", "x")), "ancestry")))["AncestorsWithRootFirst"].Last()["Url"];
            var children = Under(folder, "children");
            // CREATE_CHILD_FILE with X-WOPI-SuggestedTarget creates an empty file under a free
            // name, so the first call gets new.txt and the second new_1.txt. With
            // X-WOPI-RelativeTarget the exact name is required, so an existing new.txt answers
            // 409.
            var created = Json(site.Send("POST", children, null, "X-WOPI-Override", "CREATE_CHILD_FILE", "X-WOPI-SuggestedTarget", "new.txt"));
            Assert.Equal("new.txt", (string)created["Name"]);
            Assert.Equal(0L, (long)Json(site.Send("GET", (string)created["Url"]))["Size"]);
            Assert.Equal("new_1.txt", (string)Json(site.Send("POST", children, null, "X-WOPI-Override", "CREATE_CHILD_FILE", "X-WOPI-SuggestedTarget", "new.txt"))["Name"]);
            Assert.Equal(409, (int)site.Send("POST", children, null, "X-WOPI-Override", "CREATE_CHILD_FILE", "X-WOPI-RelativeTarget", "new.txt").StatusCode);
        }
    }
}
