// Stand-in for the document server: its requests about repository connections (status, sessions of users, authentication data).
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.Common;
using CyviRel.ExternalConnectorHost;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public partial class Server
    {
        [Command("status", "[CONNECTIONID]", "shows the status of a repository connection, or of each one the host holds open")]
        private string ConnectionStatus(string[] arguments)
        {
            var serverAccess = new ServerAccess(this.DataAccess, this.Host, null);
            IEnumerable<string> ids = arguments.Length > 0 ? arguments : this.Host.RepositoryConnectorHost?.FindRemovedConnections(new HashSet<string>()) ?? new string[0];
            return string.Join("\n", ids.Select(id => serverAccess.GetConnectionStatus(id)).Select(s => s.ConnectionId + ": " + s.State + (s.Reason != null ? " (" + s.Reason + ")" : "")));
        }

        [Command("session", "CONNECTIONID USER [PROVIDER] [NAME=VALUE...]", "opens a repository session of a user (an id, or a special user type such as ServiceAccount), with the given authentication data or else the kept data, and lists the root folder")]
        private string Session(string[] arguments)
        {
            var host = this.GetRepositoryConnectorHost();
            using (var context = host.GetContext(host.CreateCallContext(ParseUser(arguments[1])), arguments[0],
                arguments.Length > 2 ? ParseAuthentication(arguments[2], arguments.ElementAtOrDefault(3)) : null))
            {
                var user = context.Session.GetCurrentUserData(new HostUserDataRequest().SetUserInfo(RequestPartUsage.Required).SetGroupMemberships(RequestPartUsage.Required));
                var root = context.Session.GetFolderContents(new FolderIdentity(context.Connection.Value.GetConnectionInfo().RootFolderId),
                    new FolderContentsRequest(), new ObjectVersionDataRequest(), new FolderDataRequest());
                context.Close();
                return string.Format("{0} [{1}]: {2}", user.UserInfo.UserName, string.Join(", ", user.Memberships.UserGroups.Select(g => g.Name)),
                    string.Join(", ", root.Folders.Select(f => f.Identity.Id + "/").Concat(root.Objects.Select(o => o.Identity.Id))));
            }
        }

        [Command("setauth", "CONNECTIONID USER PROVIDER [NAME=VALUE...]", "keeps authentication data of a user or special user (e.g. Vault, ServiceAccount) for a connection, as an administrator enters it")]
        private string SetAuthentication(string[] arguments)
        {
            CallInformation user = ParseUser(arguments[1]);
            this.DataAccess.AddOrUpdateExtensionAuthentication(user.UserID, user.SpecialUserType, arguments[0], null, ParseAuthentication(arguments[2], arguments.ElementAtOrDefault(3)));
            return this.Authentication(arguments);
        }

        [Command("auth", "", "shows the authentication data and the user associations that the server keeps")]
        private string Authentication(string[] arguments)
        {
            lock (this.Store)
            {
                return string.Join("\n", this.Store.ExtensionAuthentications.Select(a => string.Format("authentication {0} {1} {2} {3}: {4} {5}", a.UserId, a.UserType, a.Extension,
                        a.LoginAccount, a.Data?.ConfigurationName, string.Join(" ", a.Data?.Output.Select(v => v.Name + "=" + v.Value.Value.Text) ?? new string[0])))
                    .Concat(this.Store.UserAssociations.Select(a => string.Format("association {0} {1}: {2} [{3}]", a.UserId, a.ConnectionId,
                        a.User?.RepositorySubjectName, string.Join(", ", a.Groups?.Select(g => g.RepositorySubjectName) ?? new string[0])))));
            }
        }

        private static CallInformation ParseUser(string user)
        {
            return int.TryParse(user, out int id) ? new CallInformation { UserID = id }
                : new CallInformation { SpecialUserType = (ExtensionAuthenticationSpecialUserType)Enum.Parse(typeof(ExtensionAuthenticationSpecialUserType), user, true) };
        }

        private static ExtensionAuthenticationResponse ParseAuthentication(string provider, string values)
        {
            var data = new ExtensionAuthenticationResponse { ConfigurationName = provider };
            foreach (string[] pair in (values ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split(new[] { '=' }, 2)))
            {
                data.Output.Add(new NamedValue { Name = pair[0], Value = TypedValue.Text(pair.ElementAtOrDefault(1)) });
            }
            return data;
        }
    }
}
