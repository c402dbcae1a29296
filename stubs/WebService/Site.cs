// Stand-in for the document server's site around the WOPI handler: the page that opens the editor, its strings
// (CyviRel.Web.Service) and the host glue Mono needs (MFWS).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using MFWS.RestHandlers;
using Newtonsoft.Json;

namespace CyviRel.Web.Service
{
    public static class I18n
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string> { { "ReturnToCyviRel", "Return to the vault" } };

        public static string GetString(string key)
        {
            string text;
            return Strings.TryGetValue(key, out text) ? text : key;
        }
    }

    /// <summary>
    /// open.ashx?user={name}&amp;file={path under App_Data/vault}[&amp;action=VIEW]: logs the user in on this session and
    /// answers the document's WOPI URL and first access token as JSON {WopiSrc, AccessToken, AccessTokenExpiry}.
    /// </summary>
    public class OpenEditor : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            var user = context.Request.QueryString["user"];
            var file = context.Request.QueryString["file"];
            if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(file))
            {
                context.Response.StatusCode = 400;
                return;
            }
            MFLogic.LogicContext.LogIn(context, user);
            var logic = MFLogic.LogicContext.Acquire(context);
            try
            {
                var document = logic.Store((store, userID) => { var item = store.FindPath(file); return store.Describe(item, item.Versions.Count, userID); });
                var serverAddress = context.Request.Url.GetLeftPart(UriPartial.Authority);
                var vaultGUID = logic.VaultInfo.GUID.Trim('{', '}');
                var wopiSrc = String.Format("{0}/wopi.ashx/files/{1}/{2};{3};{4}", serverAddress, vaultGUID, document.ObjVer.Type, document.ObjVer.ID, document.Files[0].ID);
                var minutes = logic.Options.SessionTimeout != -1 ? logic.Options.SessionTimeout : context.Session.Timeout;
                var expiry = (long)(DateTime.UtcNow.AddMinutes(minutes) - new DateTime(1970, 1, 1)).TotalMilliseconds;
                var tokenInfo = new Dictionary<string, object>
                {
                    { "VaultGUID", vaultGUID }, { "ServerAddress", serverAddress }, { "sessionID", context.Session.SessionID },
                    { "AccessTokenExpiry", expiry }, { "EndpointURL", wopiSrc }, { "ObjVer", document.ObjVer }, { "fileObj", document.Files[0] },
                    { "Action", context.Request.QueryString["action"] ?? "EDIT" }, { "HistoryView", false }, { "returnURI", "" }
                };
                var token = RestHandler.Acquire<SessionHandler>(context).GetTempAuthenticationToken(JsonConvert.SerializeObject(tokenInfo));
                context.Response.ContentType = "application/json";
                context.Response.Write(JsonConvert.SerializeObject(new { WopiSrc = wopiSrc, AccessToken = token, AccessTokenExpiry = expiry }));
            }
            catch (FileNotFoundException)
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}

namespace MFWS
{
    /// <summary>
    /// What IIS gives handlers and Mono does not: writable request headers (outside IIS's integrated pipeline
    /// Request.Headers.Add throws, so each request gets a copy of its headers in place of the read-only collection),
    /// and the cookie of a session begun by this request among the request's cookies.
    /// </summary>
    public class HostGlueModule : IHttpModule
    {
        private static readonly FieldInfo Headers = typeof(HttpRequest).GetField("headers", BindingFlags.NonPublic | BindingFlags.Instance);

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => Headers.SetValue(application.Request, new NameValueCollection(StringComparer.OrdinalIgnoreCase) { application.Request.Headers });
            application.PostAcquireRequestState += (sender, e) =>
            {
                var cookieName = ((SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState")).CookieName;
                if (application.Context.Session != null && application.Request.Cookies.Get(cookieName) == null)
                {
                    application.Request.Cookies.Add(new HttpCookie(cookieName, application.Context.Session.SessionID));
                }
            };
        }

        public void Dispose() { }
    }
}
