/*
 * Runs the WOPI site as a separate process for the tests and gives them HTTP helpers. The
 * constructor walks up to Program.slnx to find the repository, copies web.config and bin into a
 * fresh temp folder, and picks a free loopback port. It then starts start.sh under bash with a
 * fixed time zone and polls open.ashx until the site answers 400. Open writes a document into
 * App_Data/vault and asks open.ashx for a token; Src and Under build WOPI URLs from the answer,
 * and Send, Post, Json and Header wrap the HTTP calls. Dispose stops the script and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GARTANO.Tests
{
    /// <summary>
    /// The WOPI site, started by its script on a free loopback port over a copy of GARTANO/site whose App_Data
    /// holds the tests' documents; in a zone east of UTC, so local time and UTC differ.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wopi-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process script;
        // WOPI clients call server to server: no cookies
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        public Site()
        {
            var repository = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until Program.slnx is found; if it is never
            // found, GetDirectoryName reaches null and Path.Combine throws.
            while (!File.Exists(Path.Combine(repository, "Program.slnx"))) { repository = Path.GetDirectoryName(repository); }
            var site = Path.Combine(repository, "GARTANO", "site");
            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            Directory.CreateDirectory(Path.Combine(Root, "App_Data", "vault"));
            File.Copy(Path.Combine(site, "web.config"), Path.Combine(Root, "web.config"));
            foreach (var file in Directory.GetFiles(Path.Combine(site, "bin"))) { File.Copy(file, Path.Combine(Root, "bin", Path.GetFileName(file))); }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(site, "start.sh")}\" {port} \"{Root}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TZ"] = "Asia/Kolkata";
            script = Process.Start(start);
            // Polls every 500 ms, up to 120 times, which is about a minute, until a GET of
            // open.ashx without parameters answers 400. A request that throws counts as not ready,
            // because Try turns the failure into default.
            for (var tries = 0; tries < 120 && Try(() => Send("GET", Url + "/open.ashx").StatusCode) != HttpStatusCode.BadRequest; tries++) { Thread.Sleep(500); }
        }

        /// <summary>
        /// Returns default(T) on any exception; for example, it gives 0 as an HttpStatusCode when
        /// the connection is refused.
        /// </summary>
        private static T Try<T>(Func<T> f) { try { return f(); } catch (Exception) { return default(T); } }

        /// <summary>Puts the document into the vault and opens it as the user: {WopiSrc, AccessToken, AccessTokenExpiry}.</summary>
        public JObject Open(string user, string file, string content = null)
        {
            var path = Path.Combine(Root, "App_Data", "vault", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (content != null) { File.WriteAllText(path, content); }
            // Without content the file is left as it is, so a second user can open a document that
            // another user created earlier.
            return Json(Send("GET", $"{Url}/open.ashx?user={user}&file={file}"));
        }

        /// <summary>
        /// The access token travels in the access_token query parameter of the WopiSrc.
        /// </summary>
        public static string Src(JObject opened) { return opened["WopiSrc"] + "?access_token=" + opened["AccessToken"]; }

        /// <summary>The URL with "/suffix" added to its path.</summary>
        public static string Under(string url, string suffix) { var query = url.IndexOf('?'); return url.Substring(0, query) + "/" + suffix + url.Substring(query); }

        public HttpResponseMessage Send(string method, string url, string body = null, params string[] headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null) { request.Content = new StringContent(body); }
            // Headers come as name and value pairs, and a pair with a null value is skipped, so
            // Post can pass an absent lock; TryAddWithoutValidation adds the WOPI headers without
            // format checks.
            for (var i = 0; i < headers.Length; i += 2) { if (headers[i + 1] != null) { request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]); } }
            // Blocks on the async send. Non-success statuses are returned rather than thrown, so
            // tests can assert 401, 409 or 501.
            return client.SendAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>A POST with X-WOPI-Override and, when given, X-WOPI-Lock.</summary>
        public HttpResponseMessage Post(string url, string operation, string wopiLock = null, string body = null)
        {
            return Send("POST", url, body, "X-WOPI-Override", operation, "X-WOPI-Lock", wopiLock);
        }

        public static JObject Json(HttpResponseMessage response)
        {
            // Throws for a non-success status before parsing, so a failed call fails the test at
            // this point.
            return JObject.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            // Returns only the first value of a repeated header, and null when the header is
            // absent.
            return response.Headers.Contains(name) ? response.Headers.GetValues(name).First() : null;
        }

        public void Dispose()
        {
            // Sends SIGTERM to the script through kill, waits up to 10 s for it to exit, then
            // removes the whole copy together with the test documents.
            Process.Start("kill", "-TERM " + script.Id).WaitForExit();
            script.WaitForExit(10000);
            Directory.Delete(Root, true);
        }
    }
}
