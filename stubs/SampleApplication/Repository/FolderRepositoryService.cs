// Stand-in for a third-party vault application's repository connector service: connections to folders on disk.
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication.Repository
{
    /// <summary>
    /// Offers one connection per entry of its "Connections" setting: a folder on disk (its "Root",
    /// relative to the application folder) with its users, thesaurus and ping period (see
    /// <see cref="FolderConnection"/>); "Enabled": false declares a connection that cannot open
    /// sessions, "CustomCrawling": true one that crawls itself (see <see cref="CrawledFolderConnection"/>).
    /// Its extension methods, on a connection id as the instance, call the server's repository
    /// operations for the connection.
    /// </summary>
    public class FolderRepositoryService : SampleService, IRepositoryConnectorService, IExtensionMethodTarget
    {
        public FolderRepositoryService(SampleVaultApplication application, JObject settings)
            : base(application, settings)
        {
        }

        private JObject Connections => (JObject)this.Settings["Connections"] ?? new JObject();

        public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool includeDisabled)
        {
            return this.Connections.Properties().Where(c => includeDisabled || (bool?)c.Value["Enabled"] != false).Select(c => c.Name).ToList();
        }

        public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId)
        {
            var settings = (JObject)this.Connections[connectionId] ?? throw new ArgumentException("No connection " + connectionId);
            string root = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), (string)settings["Root"]);
            return (bool?)settings["CustomCrawling"] == true ? new CrawledFolderConnection(connectionId, root, settings) : new FolderConnection(connectionId, root, settings);
        }

        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            return ((JArray)this.Settings["Methods"] ?? new JArray()).Values<string>().Contains(method);
        }

        /// <summary>
        /// status; invalidate [drop]; terms [BASE [RELATION,...]]; sessions (how many this domain opened).
        /// </summary>
        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            IServerAccess server = this.Application.Context.ServerAccess;
            switch (method)
            {
                case "status":
                    ConnectionStatus status = server.RepositoryConnectors.GetConnectionStatus(instance);
                    return status.State + (status.Reason != null ? " (" + status.Reason + ")" : "");
                case "invalidate":
                    server.RepositoryConnectors.InvalidateRepositoryConnection(operationContext, this, instance, input != "drop");
                    return input == "drop" ? "dropped" : "recreated";
                case "terms":
                    return this.GetTerms(operationContext, instance, input);
                case "sessions":
                    return FolderSession.Opened.ToString();
                default:
                    throw new ArgumentException("No extension method " + method);
            }
        }
    }
}
