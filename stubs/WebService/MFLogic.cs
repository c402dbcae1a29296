// Stand-in for MFLogic, the document server's web logic: who is logged in, to which vault, and the vault's settings.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace MFLogic
{
    public class LogicContext
    {
        /// <summary>The user logged in on each ASP.NET session (by the page that opens the editor).</summary>
        private static readonly ConcurrentDictionary<string, string> Logins = new ConcurrentDictionary<string, string>();

        public bool IsLoggedOnToApplication { get; private set; }
        public bool IsLoggedOnToVault { get; internal set; }
        public CyviRelAPI.Vault Vault { get; private set; }
        public AuthenticationToken CurrentAuthenticationToken { get; private set; }
        public VaultOptions Options { get; private set; }
        public LogicSettings Settings { get; private set; }
        internal CyviRel.Web.Service.Structs.Vault VaultInfo { get; private set; }
        internal string AppData { get; private set; }

        /// <summary>
        /// The context of this request. The user comes from the access token's login (its session or its bearer
        /// token), else from an "Authorization: Bearer {access token}" header, else from the session cookie.
        /// </summary>
        public static LogicContext Acquire(HttpContext context)
        {
            var logic = context.Items[typeof(LogicContext)] as LogicContext;
            if (logic != null) { return logic; }
            string login = null;
            var user = UserOfToken(context, context.Request.QueryString["access_token"])
                ?? UserOfBearer(context, context.Request.Headers["Authorization"])
                ?? (context.Session != null && Logins.TryGetValue(context.Session.SessionID, out login) ? login : null);
            logic = new LogicContext { AppData = context.Server.MapPath("~/App_Data") };
            logic.IsLoggedOnToApplication = user != null;
            // the session of a request the token logged in keeps that login, for the tokens minted with its session ID
            if (user != null && context.Session != null) { Logins.TryAdd(context.Session.SessionID, user); }
            VaultStore.Run(logic.AppData, user, (store, userID) =>
            {
                logic.VaultInfo = new CyviRel.Web.Service.Structs.Vault { GUID = store.GUID, Name = store.Name };
                logic.Options = new VaultOptions { SessionTimeout = store.SessionTimeout };
                logic.Settings = new LogicSettings { VaultLevel = new VaultLevelSettings { WOPILogErrors = store.WOPILogErrors } };
                logic.Vault = new CyviRelAPI.Vault { CurrentLoggedInUserID = userID, SessionInfo = new CyviRelAPI.SessionInfo { LicenseAllowsModifications = false } };
                // no licence server stands behind this stand-in: it refuses every modification licence
                return 0;
            });
            var operations = new VaultOperations(logic);
            logic.Vault.SharedLinkOperations = operations;
            logic.Vault.ObjectOperations = operations;
            logic.CurrentAuthenticationToken = new AuthenticationToken { Username = user };
            logic.LogInToVault(context.Request.Headers["X-Active-Vault"] ?? logic.VaultInfo.GUID);
            context.Items[typeof(LogicContext)] = logic;
            return logic;
        }

        /// <summary>Logs the user in on this request's session.</summary>
        public static void LogIn(HttpContext context, string user)
        {
            context.Session["User"] = user;
            Logins[context.Session.SessionID] = user;
            context.Items.Remove(typeof(LogicContext));
        }

        private static string UserOfToken(HttpContext context, string token)
        {
            var json = token == null ? null : context.Application[token] as string;
            if (json == null) { return null; }
            var info = JObject.Parse(json);
            string user;
            return info["sessionID"] != null && Logins.TryGetValue((string)info["sessionID"], out user) ? user : UserOfBearer(context, (string)info["Authorization"]);
        }

        private static string UserOfBearer(HttpContext context, string authorization)
        {
            return authorization != null && authorization.StartsWith("Bearer ") ? UserOfToken(context, authorization.Substring(7)) : null;
        }

        internal bool LogInToVault(string guid)
        {
            IsLoggedOnToVault = IsLoggedOnToApplication && String.Equals(guid.Trim('{', '}'), VaultInfo.GUID.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
            return IsLoggedOnToVault;
        }

        /// <summary>Runs an action on the vault's store as the logged-in user.</summary>
        internal T Store<T>(Func<VaultStore, int, T> action)
        {
            if (!IsLoggedOnToVault) { throw new UnauthorizedAccessException(); }
            return VaultStore.Run(AppData, CurrentAuthenticationToken.Username, action);
        }
    }

    public class AuthenticationToken
    {
        public string Username { get; set; }
    }

    public class VaultOptions
    {
        /// <summary>Minutes; -1 when the vault sets none.</summary>
        public int SessionTimeout { get; set; }
    }

    public class LogicSettings
    {
        public VaultLevelSettings VaultLevel { get; set; }
    }

    public class VaultLevelSettings
    {
        public bool WOPILogErrors { get; set; }
    }

    /// <summary>The vault's COM-side operations, over the same store.</summary>
    public class VaultOperations : MarshalByRefObject, CyviRelAPI.VaultSharedLinkOperations, CyviRelAPI.VaultObjectOperations
    {
        private readonly LogicContext logic;

        public VaultOperations(LogicContext logic) { this.logic = logic; }

        public CyviRelAPI.SharedLinkInfo CreateSharedLink(CyviRelAPI.SharedLinkInfo sharedLinkInfo)
        {
            sharedLinkInfo.AccessKey = Guid.NewGuid().ToString("N");
            return logic.Store((store, userID) =>
            {
                store.SharedLinks[sharedLinkInfo.AccessKey] = String.Join(";", sharedLinkInfo.ObjVer.Type, sharedLinkInfo.ObjVer.ID, sharedLinkInfo.ObjVer.Version, sharedLinkInfo.FileVer.ID, sharedLinkInfo.FileVer.Version, sharedLinkInfo.LinkType);
                return sharedLinkInfo;
            });
        }

        /// <summary>The object's files: a document's own, or a folder's documents' files.</summary>
        public CyviRelAPI.ObjectVersion GetObjectInfo(CyviRelAPI.ObjVer objVer, bool latestVersion, bool updateFromServer)
        {
            return logic.Store((store, userID) =>
            {
                var objectVersion = new CyviRelAPI.ObjectVersion();
                var items = (objVer.ID == 0 || store.Find(objVer).Type == VaultStore.FolderType) ? store.Children(objVer) : new[] { store.Find(objVer) };
                foreach (var item in items.Where(i => i.Type == VaultStore.DocumentType))
                {
                    objectVersion.Files.Add(new CyviRelAPI.ObjectFile { Title = Path.GetFileNameWithoutExtension(item.Path), Extension = Path.GetExtension(item.Path).TrimStart('.') });
                }
                return objectVersion;
            });
        }
    }
}
