// Stand-in for a third-party repository connector: a connection to a folder on disk.
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Terminologies;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SampleApplication.Repository
{
    /// <summary>
    /// A connection to a root folder: its files are the repository's objects, its folders its
    /// folders, with ids that are paths from the root ("/" is the root). Settings: "DisplayName",
    /// "Enabled", "PingPeriodInSeconds" (0: no responsiveness checks), "TimeoutInSeconds",
    /// "Users" (account: { "Password", "Groups" }), "Thesaurus" (as a <see cref="SampleThesaurus"/>),
    /// "ObjectTypes" ("file", "folder": the vault object type each is mapped onto) and "Properties"
    /// (property name: the vault property definition it is mapped onto), "SearchIndexOptions" and
    /// "DebugOptions" as declared.
    /// A session opens anonymously without authentication data. While a file named
    /// <see cref="StallFileName"/> lies in the root, the connection does not answer: each call
    /// fails after waiting longer than the timeout.
    /// </summary>
    public class FolderConnection : MarshalByRefObject, IRepositoryConnection, ITerminology
    {
        public const string StallFileName = "unresponsive";

        private readonly JObject settings;

        public FolderConnection(string id, string root, JObject settings)
        {
            this.Id = id;
            this.Root = root;
            this.settings = settings;
            int period = (int?)settings["PingPeriodInSeconds"] ?? 0;
            this.Declaration = new RepositoryConnectorDeclaration
            {
                DisplayName = (string)settings["DisplayName"] ?? id,
                AssociationOptions = new AssociationOptions { LoginUserAssociation = true },
                ResponsivenessCheck = new ResponsivenessCheckOptions { Enabled = period > 0, PeriodInSeconds = period, TimeoutInSeconds = (int?)settings["TimeoutInSeconds"] ?? 5, ReportErrors = true },
                ObjectTypes = Mapping(settings["ObjectTypes"]).Select(m => new ObjectTypeDeclaration { Name = m.Name, ObjectTypeId = (int)m.Value }).ToList(),
                Properties = Mapping(settings["Properties"]).Select(m => new PropertyDeclaration { Name = m.Name, PropertyDefId = (int)m.Value }).ToList(),
                SearchIndexOptions = settings["SearchIndexOptions"]?.ToObject<SearchIndexOptions>() ?? new SearchIndexOptions(),
                DebugOptions = settings["DebugOptions"]?.ToObject<DebugOptionsDeclaration>() ?? new DebugOptionsDeclaration()
            };
        }

        public string Id { get; }

        public string Root { get; }

        public bool CanOpenSessions => (bool?)this.settings["Enabled"] != false;

        public RepositoryConnectorDeclaration Declaration { get; }

        public IThesaurus Thesaurus => new SampleThesaurus((JObject)this.settings["Thesaurus"] ?? new JObject());

        /// <summary>
        /// Opens a session of the account the authentication data names ("Account", "Password"),
        /// and gives the data back refreshed ("LastLogin") to the store it was handed.
        /// </summary>
        public IRepositorySession Open(UserConfiguration userConfiguration)
        {
            this.Answer();
            AuthenticationData data = userConfiguration?.AuthenticationData;
            if (data == null)
            {
                return new FolderSession(this, null, new string[0]);
            }
            data.Data.TryGetValue("Account", out string account);
            data.Data.TryGetValue("Password", out string password);
            var user = account != null ? this.settings["Users"]?[account] : null;
            if (user == null || (string)user["Password"] != password)
            {
                throw new AuthenticationFailedException("Invalid credentials for " + account);
            }
            userConfiguration.AuthenticationDataStore?.UpdateAuthenticationData(
                new AuthenticationData(data.AuthenticationProvider, new AuthenticationProperties(data.Data) { ["LastLogin"] = DateTime.UtcNow.ToString("o") }), account);
            return new FolderSession(this, account, ((JArray)user["Groups"] ?? new JArray()).Values<string>().ToArray());
        }

        public ConnectionInfo GetConnectionInfo()
        {
            return new ConnectionInfo { RootFolderId = "/" };
        }

        /// <summary>
        /// Gets the path on disk of an object or folder id.
        /// </summary>
        public string PathOf(Identity identity)
        {
            return Path.Combine(this.Root, identity.Id.TrimStart('/'));
        }

        private static IEnumerable<JProperty> Mapping(JToken names)
        {
            return ((JObject)names ?? new JObject()).Properties();
        }

        /// <summary>
        /// Returns at once, unless the connection is not answering: then throws after the timeout.
        /// </summary>
        internal void Answer()
        {
            if (File.Exists(Path.Combine(this.Root, StallFileName)))
            {
                Thread.Sleep(this.Declaration.ResponsivenessCheck.TimeoutInSeconds * 1000 + 500);
                throw new ConnectorException(ErrorType.ConnectorFailed, "The folder repository " + this.Id + " did not answer.");
            }
        }
    }
}
