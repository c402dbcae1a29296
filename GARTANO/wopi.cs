/*
 * Serves WOPI protocol endpoints for documents and folder containers. Each request's path, HTTP
 * method and override headers are parsed into a WopiRequest, and the access_token query value is
 * looked up in application state to recover a JSON claim set. After a login and token check, a
 * switch hands the request to a handler that works through object, file and session REST handlers,
 * writes JSON bodies and sets the status through shared response helpers. Lock state lives in a
 * static dictionary keyed by the raw request ID; the lock, unlock, refresh and relock handlers run
 * while holding a monitor on it, and PutFile takes the same monitor while comparing lock values.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using CyviRel.Web.Service.Structs;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using MFWS;
using MFWS.RestHandlers;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using MFWS.Utils;
using System.Configuration;

namespace GARTANO
{
    public partial class wopi : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Returning false makes ASP.NET build a new handler per request, which matters because
        /// logicContext is an instance field filled in by ProcessRequest and read by later helpers.
        /// </summary>
        public bool IsReusable { get { return false; } }
        /// <summary>
        /// Static, so one value is shared by every request in the application domain;
        /// ProcessRequest overwrites it from the vault settings on each request, so log calls made
        /// earlier in a request follow whatever the previous request set.
        /// </summary>
        private static Boolean WOPILogErrors = false;

        /// <summary>
        /// Marker used to cut the route out of a URL: everything after its first occurrence is the
        /// WOPI route, e.g. "/app/wopi.ashx/files/x" gives "/files/x" and then "files/x" once the
        /// leading slash is dropped.
        /// </summary>
        private const string WopiPath = "wopi.ashx";
        private const string FilesRequestPath = "files/";
        private const string FoldersRequestPath = "folders/";
        private const string ContentsRequestPath = "/contents";
        private const string ChildrenRequestPath = "/children";
        private const string AncestorsRequestPath = "/ancestry";
        private const string EcosystemRequestPath = "ecosystem";
        private const string RootContainerRequestPath = "/root_container_pointer";
        private const string EcosystemPointerRequestPath = "/ecosystem_pointer";
        // This folder container is based off of containers/{vaultGUID}/{objectType};{objectID}
        private const string ContainersRequestPath = "containers/";
        private const string WopiBootstrapperRequestPath = "wopibootstrapper";
        internal const string LocalStoragePath = @"d:\WopiStorage\";
        /// <summary>
        /// Shared by all requests and handler instances for the life of the application domain, so
        /// entries are lost when it restarts. Keys are RawID values (the ID as taken from the URL,
        /// vault segment included); entries leave only through the unlock paths and are replaced by
        /// lock and relock requests.
        /// </summary>
        private static readonly Dictionary<String, LockInfo> Locks = new Dictionary<String, LockInfo>();
        private MFLogic.LogicContext logicContext = null;

        /// <summary>
        /// One lock held by a WOPI client on one file: the client's opaque lock string, when it was
        /// set or last refreshed, and whether taking it checked the object out.
        /// </summary>
        private class LockInfo
        {
            public String Lock { get; set; }
            public DateTime DateCreated { get; set; }
            /// <summary>
            /// A lock lapses 30 minutes after DateCreated, both in UTC; e.g. set at 10:00 it is
            /// expired from just after 10:30 unless a refresh or relock has moved DateCreated
            /// forward.
            /// </summary>
            public Boolean Expired { get { return DateCreated.AddMinutes(30) < DateTime.UtcNow; } }
            /// <summary>
            /// True when the lock handler itself checked the object out, so the unlock handler
            /// knows to check it back in; it is carried over to entries that replace an expired or
            /// relocked one.
            /// </summary>
            public Boolean CheckedOutDuringLock { get; set; }
        }

        /// <summary>
        /// Appends one timestamped entry to an hourly log file under App_Data when logging is
        /// enabled; every failure inside is swallowed so logging can never break a request.
        /// </summary>
        public static void log(object data, Boolean isString = false)
        {
            try
            {
                if (!WOPILogErrors) { return; }
                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                // With isString the value is written as its ToString text; otherwise it is
                // serialized as indented JSON with null members left out.
                var JsonData = isString ? data.ToString() : JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented, settings);
                // One file per local hour: the name carries the date and the hour, so entries
                // written within the same hour share a file.
                var strPath = HttpContext.Current.Server.MapPath("~/App_Data/") + DateTime.Now.ToString("WOPI-yyyy-MM-dd HH") + ".log";
                if (!File.Exists(strPath))
                {
                    // The stream returned by File.Create is closed right away so its handle does
                    // not block the append that follows.
                    File.Create(strPath).Close();
                }
                var LogEntry = String.Format("{0}\t:\t{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), JsonData);
                // The newline goes before each entry, so every entry starts on its own line and a
                // new file begins with an empty line.
                System.IO.File.AppendAllText(strPath, Environment.NewLine + LogEntry, Encoding.UTF8);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Order matters here: the request is parsed first so the vault GUID from the token can be
        /// placed in the X-Active-Vault header, the headers are added to the current request before
        /// the logic context is acquired from it, and only then is the logging flag loaded and
        /// access checked.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (!ValidateWopiProofKey(context.Request))
            {
                ReturnServerError(context.Response);
            }
            var requestData = ParseRequest(context.Request);
            // Ensure the JWT has the value for 'X-Active-Vault' filled in
            if(requestData.VaultGUID != null) { HttpContext.Current.Request.Headers.Add("X-Active-Vault", requestData.VaultGUID); }
            // This is for Coauthoring
            HttpContext.Current.Request.Headers.Add("X-Extensions", "IML,GARTANO");
            logicContext = MFLogic.LogicContext.Acquire(context);
            // Copies the vault-level switch into the static flag, which turns logging on or off
            // for every request that logs after this point.
            WOPILogErrors = logicContext.Settings.VaultLevel.WOPILogErrors;
            // Write access is not required at this stage; each handler decides for itself whether
            // the file may be changed.
            if (!ValidateAccess(context.Request, requestData, false))
            {
                // A failed login, an expired token, a request path outside the token's endpoint or
                // a blank access_token all end here with 401.
                ReturnInvalidToken(context.Response);
                return;
            }

            log(String.Concat(requestData.RawID, " : ", requestData.TypeToString));

            #region Process request
            switch (requestData.Type)
            {
                case RequestType.CheckFileInfo:
                    HandleCheckFileInfoRequest(context, requestData);
                    break;
                case RequestType.Lock:
                    // The lock handlers run one at a time under the dictionary's monitor, so their
                    // read-check-write sequences on Locks cannot interleave; the object check-out
                    // and check-in calls they make also happen while the monitor is held.
                    lock (Locks) { HandleLockRequest(context, requestData); }
                    break;
                case RequestType.Unlock:
                    lock (Locks) { HandleUnlockRequest(context, requestData); }
                    break;
                case RequestType.RefreshLock:
                    lock (Locks) { HandleRefreshLockRequest(context, requestData); }
                    break;
                case RequestType.UnlockAndRelock:
                    lock (Locks) { HandleUnlockAndRelockRequest(context, requestData); }
                    break;
                case RequestType.GetFile:
                    HandleGetFileRequest(context, requestData);
                    break;
                case RequestType.PutFile:
                    HandlePutFileRequest(context, requestData);
                    break;
                // Ecosystem calls
                case RequestType.CheckEcosystem:
                    HandleCheckEcosystemRequest(context);
                    break;
                case RequestType.GetRootContainer:
                    HandleGetRootContainerRequest(context, requestData);
                    break;
                case RequestType.CheckContainerInfo:
                    HandleCheckContainerInfoRequest(context, requestData);
                    break;
                case RequestType.EnumerateChildren:
                    HandleEnumerateChildContainersRequest(context, requestData);
                    break;
                case RequestType.EnumerateAncestors:
                case RequestType.EnumerateAncestorsInformation:
                    HandleEnumerateAncestorsRequest(context, requestData);
                    break;
                case RequestType.GetEcosystem:
                    HandleGetEcosystemRequest(context, requestData);
                    break;
                case RequestType.CreateChildFile:
                    HandleCreateChildFileRequest(context, requestData);
                    break;
                // End ecosystem calls
                case RequestType.WopiBootstrapper:
                    HandleBootstrapRequest(context, requestData);
                    break;
                case RequestType.GetNewAccessToken:
                    HandleGetNewAccessTokenRequest(context, requestData);
                    break;
                case RequestType.PutRelativeFile:
                case RequestType.Cobalt:
                case RequestType.DeleteFile:
                case RequestType.ReadSecureFile:
                case RequestType.GetRestrictedLink:
                case RequestType.RevokeRestrictedLink:
                case RequestType.GetShareUrl:
                case RequestType.RenameFile:
                    // These WOPI operations are recognised by the parser but answered with 501.
                    ReturnUnsupported(context.Response);
                    break;
                default:
                    // RequestType.None lands here: a path or method combination the parser did not
                    // match, or an unknown X-WOPI-Override value, gives 500.
                    ReturnServerError(context.Response);
                    break;
            }
            #endregion
        }

        /// <summary>
        /// Builds a WopiRequest from the URL path, the HTTP method, the override headers and the
        /// claims stored for the access token. Claims from the token take priority; the vault,
        /// object and file are cut out of the URL ID only when no claims could be read.
        /// </summary>
        private WopiRequest ParseRequest(HttpRequest request)
        {
            var requestData = new WopiRequest { Type = RequestType.None, AccessToken = request.QueryString["access_token"], Id = "" };

            // The access token is used as a key into application state, whose value is the token's
            // JSON claim text. When the key is absent the value is null, parsing throws, and
            // objInfo stays null so the URL fallback further down is used.
            var jwtToken = (String)HttpContext.Current.Application[requestData.AccessToken];
            try
            {
                // JWTs may fail if the app pool is recycled so lets handle app pool recycling gracefully
                requestData.objInfo = JObject.Parse(jwtToken);
            }
            catch (Exception)
            { }

            var absolutePath = request.Url.AbsolutePath;
            var path = absolutePath.Substring(absolutePath.IndexOf(WopiPath) + WopiPath.Length);
            if (path.StartsWith("/")) { path = path.Substring(1); }
            // Decoding happens after the route is cut out, so encoded ';' and '/' inside IDs
            // become literal and can be split on later.
            path = HttpUtility.UrlDecode(path);

            foreach (string REQheader in request.Headers.AllKeys)
            {
                // Every request header is copied into the request's own dictionary; later handlers
                // read lock values and server and session headers from this copy rather than from
                // the request.
                requestData.headers.Add(REQheader, Helper.GetRequestHeaderValue(request.Headers, REQheader));
            }

            // By default this is most likely a Wopi Host, so we want to parse the URL and find the following values
            // Just to start with, we do not have access to the VaultGUID. Therefore use the files|{vaultGUID}|{objectType}-{objectID}-{objectVersion}-{fileID}
            requestData.Type = RequestType.None;
            if (path.StartsWith(FilesRequestPath))
            {
                var filesPath = path.Substring(FilesRequestPath.Length);
                if (filesPath.EndsWith(ContentsRequestPath))
                {
                    // Trims "/contents", e.g. "files/v1/0;12;3/contents" gives the ID "v1/0;12;3";
                    // GET maps to GetFile, POST to PutFile, and any other method leaves the type
                    // as None.
                    requestData.Id = filesPath.Substring(0, filesPath.Length - ContentsRequestPath.Length);
                    if (request.HttpMethod == "GET")
                    {
                        requestData.Type = RequestType.GetFile;
                    }

                    if (request.HttpMethod == "POST")
                    {
                        requestData.Type = RequestType.PutFile;
                    }
                }
                else if (request.HttpMethod == "GET")
                {
                    if (path.EndsWith(AncestorsRequestPath))
                    {
                        // The suffix is taken off the full path and then "files/" off the front,
                        // so the ID is what sits between them.
                        path = path.Remove(path.Length - AncestorsRequestPath.Length);
                        requestData.Id = path.Substring(FilesRequestPath.Length);
                        requestData.Type = RequestType.EnumerateAncestorsInformation;
                    }
                    else if (path.EndsWith(EcosystemPointerRequestPath))
                    {
                        path = path.Remove(path.Length - EcosystemPointerRequestPath.Length);
                        requestData.Id = path.Substring(FilesRequestPath.Length);
                        requestData.Type = RequestType.GetEcosystem;
                    }
                    else
                    {
                        // A plain GET on files/{id} with neither suffix is CheckFileInfo, and the
                        // ID is the whole remainder.
                        requestData.Id = filesPath;
                        requestData.Type = RequestType.CheckFileInfo;
                    }
                }
                else if (request.HttpMethod == "POST")
                {
                    // POST operations are told apart by the X-WOPI-Override header; only LOCK,
                    // UNLOCK and REFRESH_LOCK fill in the ID, and an unrecognised value leaves the
                    // type as None.
                    var httpMethodOverride = Helper.GetRequestHeaderValue(request.Headers, "X-WOPI-Override");
                    switch (httpMethodOverride)
                    {
                        case "PUT_RELATIVE":
                            requestData.Type = RequestType.PutRelativeFile;
                            break;
                        case "LOCK":
                            requestData.Id = filesPath;
                            // A LOCK that also carries X-WOPI-OldLock is an unlock-and-relock
                            // rather than a new lock.
                            if (Helper.GetRequestHeaderValue(request.Headers, "X-WOPI-OldLock") != null)
                            {
                                requestData.Type = RequestType.UnlockAndRelock;
                            }
                            else
                            {
                                requestData.Type = RequestType.Lock;
                            }
                            break;
                        case "UNLOCK":
                            requestData.Id = filesPath;
                            requestData.Type = RequestType.Unlock;
                            break;
                        case "REFRESH_LOCK":
                            requestData.Id = filesPath;
                            requestData.Type = RequestType.RefreshLock;
                            break;
                        case "COBALT":
                            requestData.Type = RequestType.Cobalt;
                            break;
                        case "DELETE":
                            requestData.Type = RequestType.DeleteFile;
                            break;
                        case "READ_SECURE_STORE":
                            requestData.Type = RequestType.ReadSecureFile;
                            break;
                        case "GET_RESTRICTED_LINK":
                            requestData.Type = RequestType.GetRestrictedLink;
                            break;
                        case "REVOKE_RESTRICTED_LINK":
                            requestData.Type = RequestType.RevokeRestrictedLink;
                            break;
                        case "GET_SHARE_URL":
                            requestData.Type = RequestType.GetShareUrl;
                            break;
                        case "RENAME_FILE":
                            requestData.Type = RequestType.RenameFile;
                            break;
                    }
                }
            }
            // This is the ecosystem call, for example GetRootContainer, IE ecosystem/root_container_pointer?access_token=...
            else if (path.StartsWith(EcosystemRequestPath))
            {
                if (request.HttpMethod == "GET")
                {
                    // Only GET is handled under the ecosystem route; "/root_container_pointer"
                    // selects GetRootContainer and any other ecosystem path is CheckEcosystem.
                    if (path.EndsWith(RootContainerRequestPath))
                    {
                        requestData.Type = RequestType.GetRootContainer;
                    }
                    else
                    {
                        requestData.Type = RequestType.CheckEcosystem;
                    }
                }
            }
            // This is the folder data container. the folders might be from a 'GetRootContainer', or from an Ecosystem pointer
            else if (path.StartsWith(ContainersRequestPath))
            {
                if (request.HttpMethod == "GET")
                {
                    if (path.EndsWith(ChildrenRequestPath))
                    {
                        // Strips the suffix and "containers/", then keeps what follows the first
                        // '/', which drops the vault segment: "containers/v1/0;5/children" gives
                        // "0;5", while "containers/v1/children" has no '/' left and gives an empty
                        // ID for the vault root.
                        var containerPath = path.Remove(path.Length - ChildrenRequestPath.Length);
                        containerPath = containerPath.Substring(ContainersRequestPath.Length);
                        requestData.Id = (containerPath.IndexOf("/") != -1) ? containerPath.Substring(containerPath.IndexOf("/") + 1) : "";
                        requestData.Type = RequestType.EnumerateChildren;
                    }
                    else if (path.EndsWith(AncestorsRequestPath))
                    {
                        var containerPath = path.Remove(path.Length - AncestorsRequestPath.Length);
                        containerPath = containerPath.Substring(ContainersRequestPath.Length);
                        requestData.Id = (containerPath.IndexOf("/") != -1) ? containerPath.Substring(containerPath.IndexOf("/") + 1) : "";
                        requestData.Type = RequestType.EnumerateAncestors;
                    }
                    else if (path.EndsWith(EcosystemPointerRequestPath))
                    {
                        var containerPath = path.Remove(path.Length - EcosystemPointerRequestPath.Length);
                        containerPath = containerPath.Substring(ContainersRequestPath.Length);
                        requestData.Id = (containerPath.IndexOf("/") != -1) ? containerPath.Substring(containerPath.IndexOf("/") + 1) : "";
                        requestData.Type = RequestType.GetEcosystem;
                    } else if(request.HttpMethod == "GET")
                    {
                        var containerPath = path.Substring(ContainersRequestPath.Length);
                        requestData.Id = (containerPath.IndexOf("/") != -1) ? containerPath.Substring(containerPath.IndexOf("/") + 1) : "";
                        requestData.Type = RequestType.CheckContainerInfo;
                    }
                }
                else if (request.HttpMethod == "POST")
                {
                    var httpMethodOverride = Helper.GetRequestHeaderValue(request.Headers, "X-WOPI-Override");
                    switch (httpMethodOverride)
                    {
                        case "CREATE_CHILD_FILE":
                            // The "/children" suffix is optional for CREATE_CHILD_FILE; the ID is
                            // cut from the container path as for the GET cases.
                            if (path.EndsWith(ChildrenRequestPath)) { path = path.Remove(path.Length - ChildrenRequestPath.Length); }
                            var folderContainerPath = path.Substring(ContainersRequestPath.Length);
                            requestData.Id = (folderContainerPath.IndexOf("/") != -1) ? folderContainerPath.Substring(folderContainerPath.IndexOf("/") + 1) : "";
                            requestData.Type = RequestType.CreateChildFile;
                            break;
                        case "GET_SHARE_URL":
                            requestData.Type = RequestType.GetShareUrl;
                            break;
                    }
                }
            }
            // This will deal with the wopi bootstrapper call
            else if (path.StartsWith(WopiBootstrapperRequestPath))
            {
                if (request.HttpMethod == "GET")
                {
                    requestData.Type = RequestType.WopiBootstrapper;
                } else if(request.HttpMethod == "POST")
                {
                    // The bootstrapper takes GET for bootstrap and a POST carrying
                    // GET_NEW_ACCESS_TOKEN in X-WOPI-EcosystemOperation for a token refresh; any
                    // other POST stays None.
                    var httpMethodOverride = Helper.GetRequestHeaderValue(request.Headers, "X-WOPI-EcosystemOperation");
                    if (httpMethodOverride == "GET_NEW_ACCESS_TOKEN")
                    {
                        requestData.Type = RequestType.GetNewAccessToken;
                    }
                }
            }
            // RawID keeps the ID exactly as taken from the URL, vault segment included, before the
            // fallback below splits it; it is the key into Locks, so both must stay in step.
            requestData.RawID = requestData.Id;
            // Each claim is copied only when present, so absent claims keep the WopiRequest
            // defaults.
            if (requestData.objInfo != null)
            {
                if (requestData.objInfo["ObjVer"] != null) { requestData.objVer = ((JObject)requestData.objInfo["ObjVer"]).ToObject<ObjVer>(); }
                if (requestData.objInfo["fileObj"] != null) { requestData.File = ((JObject)requestData.objInfo["fileObj"]).ToObject<ObjectFile>(); }
                if (requestData.objInfo["VaultGUID"] != null) { requestData.VaultGUID = (String)requestData.objInfo["VaultGUID"]; }
                if (requestData.objInfo["Action"] != null) { requestData.Action = (String)requestData.objInfo["Action"]; }
                if (requestData.objInfo["HistoryView"] != null) { requestData.HistoryView = (Boolean)requestData.objInfo["HistoryView"]; }
                if (requestData.objInfo["MainAppURL"] != null) { requestData.MainAppURL = (String)requestData.objInfo["MainAppURL"]; }
                if (requestData.objInfo["WopiEndPoint"] != null) { requestData.WopiEndPoint = (String)requestData.objInfo["WopiEndPoint"]; }
                if (requestData.objInfo["isSharedFile"] != null) { requestData.isSharedFile = (Boolean)requestData.objInfo["isSharedFile"]; }
                if (requestData.objInfo["isCoauthor"] != null) { requestData.isCoauthor = (Boolean)requestData.objInfo["isCoauthor"]; }
                if (requestData.objInfo["ServerAddress"] != null) { requestData.ServerAddress = (String)requestData.objInfo["ServerAddress"]; }
                else if (requestData.WopiEndPoint != null) { // Check if ServerAddress is null, if so, then check if WopiEndPoint is not null and use that
                    requestData.ServerAddress = requestData.WopiEndPoint;
                    if (requestData.ServerAddress.EndsWith("/")) { requestData.ServerAddress = requestData.ServerAddress.Remove(requestData.ServerAddress.Length - 1); }
                }
                if (requestData.objInfo["EndpointURL"] != null) { requestData.EndpointURL = (String)requestData.objInfo["EndpointURL"]; }
                if (requestData.objInfo["ViewPath"] != null) { requestData.ViewPath = (String)requestData.objInfo["ViewPath"]; }
                // Expiry is in milliseconds since the Unix epoch in UTC, the same unit
                // ValidateAccess and GetAccessTokenExpiryDate use.
                if (requestData.objInfo["AccessTokenExpiry"] != null) { requestData.AccessTokenExpiry = (Int64)requestData.objInfo["AccessTokenExpiry"]; }
            } else if(requestData.Id.Length > 0) {
                requestData.RawID = requestData.Id;
                try
                {
                    requestData.VaultGUID = requestData.Id.Split('/')[0];
                    requestData.Id = requestData.Id.Split('/')[1];
                    var idStrings = requestData.Id.Split(';');
                    requestData.objVer = new ObjVer();
                    requestData.objVer.Type = Convert.ToInt32(idStrings[0]);
                    requestData.objVer.ID = Convert.ToInt32(idStrings[1]);
                    requestData.objVer.Version = -1;
                    requestData.File = new ObjectFile();
                    requestData.File.ID = Convert.ToInt32(idStrings[2]);
                    // If the headers is not zero, then we are probably performing the action from Office Online
                    if (requestData.headers.Count == 0) { requestData.Action = idStrings[3]; } else { requestData.Action = "EDIT"; }   
                }
                catch (Exception ex)
                { }
            }

            return requestData;
        }

        #region Request handlers
        /// <summary>
        /// Answers CheckFileInfo with the file's name, size, version stamp, owner, current user and
        /// write rights, and builds the return, close and host URLs that point the client back to
        /// the application with the same token.
        /// </summary>
        private void HandleCheckFileInfoRequest(HttpContext context, WopiRequest requestData)
        {
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);

            try
            {
                var currentURL = context.Request.Url.AbsoluteUri;
                log(String.Concat("url ", context.Request.Url.GetLeftPart(UriPartial.Path)));
                var wopiIndex = currentURL.IndexOf(WopiPath);
                String postMessageOrigin = "";
                // The URL up to "wopi.ashx" is the application base; it doubles as the postMessage
                // origin and becomes the start of the return URL, to which "?select={token}" and
                // any returnURI claim are added.
                currentURL = currentURL.Substring(0, wopiIndex);
                postMessageOrigin = currentURL;
                currentURL = String.Concat(currentURL, "?", String.Format("select={0}", requestData.AccessToken));
                // under circumstances where we cannot redirect, we need to pass in the current JWT, and other options through the window.opener.postmessage()
                currentURL += (string)requestData.objInfo?["returnURI"];

                var refFile = objHandler.GetObject(requestData.objVer.toMFType());
                var OwnerId = String.Empty;
                // We want to get the ID of the user who created the object
                CyviRel.Web.Service.Structs.PropertyValue ownerObj = null;
                try
                {
                    // The CreatedBy property is read by its numeric ID; any failure is ignored,
                    // and then the current user's ID stands in as the owner.
                    ownerObj = objHandler.GetSinglePropertyValue(requestData.objVer.toMFType(), CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy.ToString("D"));
                } catch(Exception ex)
                { }
                if(ownerObj !=null && ownerObj.Value != null) {
                    OwnerId = ownerObj.Value.SerializedValue;
                } else
                {
                    OwnerId = logicContext.Vault.CurrentLoggedInUserID.ToString();
                }


                ObjVer effectiveObjVer = refFile.ObjVer;
                //if not history view, always product latest version to Wopi client
                if (!requestData.HistoryView)
                {
                    // Setting the version to -1 and fetching again resolves the latest concrete
                    // version, so outside history view the client always gets the newest content.
                    effectiveObjVer.Version = -1;
                    effectiveObjVer = objHandler.GetObject(effectiveObjVer.toMFType()).ObjVer;
                }

                string contentID = null;
                // Files on external repositories have object ID 0 and are addressed by "U" plus
                // their escaped external file ID; vault files are addressed by their numeric file
                // ID. The same rule appears in the other file handlers.
                if (effectiveObjVer.ID != 0)
                    contentID = requestData.File.IdAsString();
                else
                    contentID = "U" + Uri.EscapeDataString(requestData.File.ExternalRepositoryFileID);
                var fileDetails = fileHandler.GetFileInfo(effectiveObjVer.toMFType(), contentID);
                var responseData = new CyviRel.Web.Service.Structs.CheckFileInfoResponse();
                responseData.BreadcrumbDocName = String.Format("{0}.{1}", fileDetails.Name, fileDetails.Extension);
                responseData.BaseFileName = fileDetails.EscapedName;
                responseData.FileExtension = String.Concat(".", fileDetails.Extension);
                responseData.OwnerId = OwnerId;
                // The version is the file's change time in milliseconds since 1970, so every saved
                // change yields a new value; GetFile, PutFile, Lock and Unlock send the same stamp
                // in X-WOPI-ItemVersion, which keeps them consistent.
                responseData.Version = ((fileDetails.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                responseData.LastModifiedTime = fileDetails.LastModified.ToString("O");
                responseData.Size = fileDetails.Size;
                responseData.LicenseCheckForEditIsEnabled = true;
                responseData.IsEduUser = false;
                responseData.BreadcrumbBrandName = CyviRel.Web.Service.I18n.GetString("ReturnToCyviRel");

                // Drop a previous wopi-action from the return URL
                if (currentURL.Contains("&wopi-action"))
                {
                    var actionIndex = currentURL.IndexOf("&wopi-action");
                    currentURL = currentURL.Substring(0, actionIndex);
                    currentURL += (string)requestData.objInfo?["returnURI"];
                }
                if (requestData.WopiEndPoint != null && requestData.MainAppURL != null)
                {
                    // Rewrites the WOPI endpoint base into the main application URL so the
                    // breadcrumb, close and host links land on the user-facing site.
                    currentURL = currentURL.Replace(requestData.WopiEndPoint, requestData.MainAppURL);
                }
                responseData.BreadcrumbBrandUrl = currentURL;

                var isWriteable = true;

                // An object checked out to someone else is read-only to this user whatever their
                // permissions.
                if (refFile.ObjectCheckedOut && (!refFile.ObjectCheckedOutToThisUser))
                {
                    isWriteable = false;
                }

                // Verify if the user has permissions to modify the document, if the user is not the owner of the lock
                if (isWriteable)
                {
                    EffectivePermissions effectivePermissions = objHandler.GetEffectivePermissions(effectiveObjVer.toMFType());
                    // Permission is refused only for read-without-edit; e.g. Read true and Edit
                    // false gives false, while any other combination counts as allowed.
                    var hasPermissions = !(effectivePermissions.Read && !effectivePermissions.Edit);
                    // Writing also needs a license that permits modifications and a specific bit
                    // set in the object's capability flags; failing any one of the three makes the
                    // file read-only.
                    if (!logicContext.Vault.SessionInfo.LicenseAllowsModifications || !hasPermissions || (((int)refFile.ObjectCapabilityFlags & 1024) != 1024))
                    {
                        isWriteable = false;
                    }
                }

                // if we are in history view, we need to be able to verify that we can write to the file otherwise we cannot
                if (isWriteable && requestData.HistoryView && !refFile.ThisVersionLatestToThisUser && requestData.Action == "VIEW")
                {
                    isWriteable = false;
                }

                // One decision drives all four write-related flags, so locks, updates and writes
                // are offered together or not at all.
                responseData.SupportsLocks = isWriteable;
                responseData.SupportsUpdate = isWriteable;
                responseData.UserCanWrite = isWriteable;
                responseData.ReadOnly = !isWriteable;

                responseData.UserCanNotWriteRelative = true;
                responseData.SupportsEcosystem = true;

                // Lets get the user ID and name from the vault
                responseData.UserId = logicContext.Vault.CurrentLoggedInUserID.ToString();
                responseData.UserFriendlyName = logicContext.CurrentAuthenticationToken.Username;

                responseData.CloseUrl = currentURL;
                responseData.PostMessageOrigin = postMessageOrigin;
                responseData.ClosePostMessage = true;
                responseData.CloseButtonClosesWindow = false;

                // Everything from the first '#' is dropped before the action is appended; e.g.
                // "base?select=t#x" becomes "base?select=t&wopi-action=EDIT" followed by any
                // returnURI claim.
                var insertPosition = currentURL.IndexOf("#");
                currentURL = (insertPosition != -1) ? currentURL.Substring(0, insertPosition) : currentURL;
                // document gets cached by office web so need to distinguish between viewing and editing sessions
                currentURL = String.Concat(currentURL, "&wopi-action=", requestData.Action, (string)requestData.objInfo?["returnURI"]);

                responseData.HostEditUrl = currentURL;
                responseData.HostViewUrl = currentURL;


                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                var JsonData = JsonConvert.SerializeObject(responseData, settings);
                context.Response.Write(JsonData);
                context.Response.ContentType = "application/json";
                ReturnSuccess(context.Response);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Unauthorized access is reported as 404, which this handler's status text treats
                // the same as an unknown file.
                ReturnFileUnknown(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Streams the file content: the latest version unless in history view, with
        /// X-WOPI-ItemVersion set before DownloadFile is called so the header matches
        /// CheckFileInfo's Version.
        /// </summary>
        private void HandleGetFileRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);
            try
            {
                ObjVer effectiveObjVer = requestData.objVer;
                //if not history view, always product latest version to Wopi client
                if (!requestData.HistoryView)
                {
                    effectiveObjVer.Version = -1;
                    effectiveObjVer = objHandler.GetObject(effectiveObjVer.toMFType()).ObjVer;
                }

                string contentID = null;
                if (effectiveObjVer.ID != 0)
                    contentID = requestData.File.IdAsString();
                else
                    contentID = "U" + Uri.EscapeDataString(requestData.File.ExternalRepositoryFileID);

                var fileDetails = fileHandler.GetFileInfo(effectiveObjVer.toMFType(), contentID);
                context.Response.Headers["X-WOPI-ItemVersion"] = ((fileDetails.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();

                fileHandler.DownloadFile(effectiveObjVer.toMFType(), contentID);

            }
            catch (UnauthorizedAccessException ex)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (FileNotFoundException)
            {
                ReturnFileUnknown(context.Response);

            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Saves the request body as new content of the file. A stored lock must match the client's
        /// lock, and the object is checked out for the save and checked back in afterwards when it
        /// was not already checked out.
        /// </summary>
        private void HandlePutFileRequest(HttpContext context, WopiRequest requestData)
        {
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);

            // Lets grab the X-WOPI-Lock header
            String xWOPILock;
            // TryGetValue leaves the value null when the client sent no X-WOPI-Lock header.
            requestData.headers.TryGetValue("X-WOPI-Lock", out xWOPILock);
            log(xWOPILock, true);
            // Check for the lock mismatch
            lock (Locks)
            {
                // With no entry for this file the save goes ahead unlocked. An entry holding an
                // empty lock string gives 404, and a different lock string gives 409 carrying the
                // stored lock.
                if (Locks.ContainsKey(requestData.RawID))
                {
                    LockInfo currentLock;
                    Locks.TryGetValue(requestData.RawID, out currentLock);
                    if (currentLock != null)
                    {
                        // LOCK was released by server
                        if (string.IsNullOrEmpty(currentLock.Lock))
                        {
                            ReturnFileUnknown(context.Response);
                            return;
                        } //our editor caused LOCK mismatch
                        if (currentLock.Lock != xWOPILock)
                        {
                            ReturnLockMismatch(context.Response, currentLock.Lock);
                            return;
                        }
                    }
                }
            }

            // The monitor is released before the save itself, so lock requests for the file can
            // run while the upload is in progress.
            try
            {
                var refFile = requestData.objVer;
                refFile.Version = -1;   // Get the latest version
                var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
                var objVer = objHandler.GetObject(refFile.toMFType());
                refFile = objVer.ObjVer;
                Boolean checkOut = false;
                //if the file is NOT checked out, try to check it out
                if (!objVer.ObjectCheckedOut)
                {
                    checkOut = true;
                    refFile = objHandler.SetCheckOutStatus(refFile.toMFType(), CyviRel.Web.Service.Structs.MFCheckOutStatus.MFCheckOutStatusCheckedOut).ObjVer;
                }
                else if (objVer.ObjectCheckedOut && (!objVer.ObjectCheckedOutToThisUser))
                {
                    //if file is checked out to someone else, we need to report this to the wopi of the lock mismatch
                    ReturnLockMismatch(context.Response, objVer.CheckedOutToUserName);
                    return;
                }

                string contentID = null;
                if (refFile.ID != 0)
                {
                    contentID = requestData.File.IdAsString();
                }
                else
                {
                    contentID = "U" + Uri.EscapeDataString(requestData.File.ExternalRepositoryFileID);
                }
                var fileInfo = fileHandler.GetFileInfo(refFile.toMFType(), contentID);

                // new multi part file uploading
                // create upload session
                var uploadRequest = new UploadInfo { Title = fileInfo.Name, Extension = fileInfo.Extension, Size = HttpContext.Current.Request.ContentLength };
                var uploadResult = fileHandler.StartUploadSession(uploadRequest);
                // upload block / file
                var blockResult = fileHandler.UploadBlock(uploadResult.UploadID.ToString());
                // complete upload
                string version = null;
                if (refFile.ID != 0)
                {
                    version = fileInfo.VersionAsString();
                }
                else
                {
                    // External repository files send their version as "U" plus the escaped version
                    // string, matching the content ID rule above.
                    version = "U" + Uri.EscapeDataString(fileInfo.VersionAsString());
                }

                var updatedObject = fileHandler.EndUploadSession(uploadResult.UploadID.ToString(), contentID, version, blockResult.Size.ToString(), refFile);


                if (checkOut)
                {
                    updatedObject = objHandler.SetCheckOutStatus(refFile.toMFType(), CyviRel.Web.Service.Structs.MFCheckOutStatus.MFCheckOutStatusCheckedIn);
                }
                //new detail about X-WOPI-ItemVersion

                fileInfo = fileHandler.GetFileInfo(updatedObject.ObjVer.toMFType(), contentID);
                // The new stamp is read from the object version the upload produced, or the one
                // returned by the check-in, so the client sees the saved change.
                context.Response.Headers["X-WOPI-ItemVersion"] = ((fileInfo.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            }
            catch (UnauthorizedAccessException ex)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (IOException ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Takes or refreshes a WOPI lock. A new or expired lock may check the object out; a live
        /// lock with the same value is refreshed; any other live lock gives 409. Runs under the
        /// Locks monitor.
        /// </summary>
        private void HandleLockRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);
            // Get the X-WOPI-Lock header from the request header and process it
            try
            {
                // The indexer throws when X-WOPI-Lock is missing, which the catch below turns into
                // 500.
                var xWOPILock = requestData.headers["X-WOPI-Lock"];
                log(xWOPILock, true);
                var refFile = requestData.objVer;
                refFile.Version = -1;   // Get the latest version
                var objVer = objHandler.GetObject(refFile.toMFType());
                refFile = objVer.ObjVer;
                String targetId = null;
                if (refFile.ID != 0)
                {
                    targetId = requestData.File.IdAsString();
                }
                else
                {
                    targetId = "U" + Uri.EscapeDataString(requestData.File.ExternalRepositoryFileID);
                }
                // Check if the already exists, if it does not exist or it is expired, attempt to lock it
                LockInfo staleLock;
                // A lock is created when none is stored or the stored one has expired; an expired
                // lock from another client is simply replaced.
                if (!Locks.TryGetValue(requestData.RawID, out staleLock) || staleLock.Expired)
                {
                    var checkOut = false;
                    if (!objVer.ObjectCheckedOut)
                    {
                        checkOut = true;
                        refFile = objHandler.SetCheckOutStatus(refFile.toMFType(), CyviRel.Web.Service.Structs.MFCheckOutStatus.MFCheckOutStatusCheckedOut).ObjVer;
                        var checkedOutFile = fileHandler.GetFileInfo(refFile.toMFType(), targetId);
                        /* Creates a shared link for a different user if user is a coauthor */
                        if (requestData.isCoauthor)
                        {
                            checkOut = false;
                            try
                            {
                                CyviRelAPI.SharedLinkInfo SharedLink = new CyviRelAPI.SharedLinkInfo();
                                SharedLink.LinkType = CyviRelAPI.MFSharedLinkType.MFSharedLinkTypeAuthenticatedAnyVersion;
                                SharedLink.Set(refFile.toMFType(), checkedOutFile.toMFType());
                                logicContext.Vault.SharedLinkOperations.CreateSharedLink(SharedLink);

                            }
                            catch (Exception ex)
                            { log(ex); }
                        }
                    }
                    else if (objVer.ObjectCheckedOut && (!objVer.ObjectCheckedOutToThisUser))
                    {
                        // An object checked out to another user blocks the lock with 409, unless
                        // the token marks it as a shared file, in which case the lock is stored
                        // anyway.
                        if (!requestData.isSharedFile)
                        {
                            ReturnLockMismatch(context.Response, objVer.CheckedOutToUserName);
                            return;
                        }
                    }

                    // CheckedOutDuringLock also inherits from an expired entry, so a check-out
                    // made under a lapsed lock is still checked in when the new lock is released.
                    Locks[requestData.RawID] = new LockInfo() { Lock = xWOPILock, DateCreated = DateTime.UtcNow, CheckedOutDuringLock = checkOut || (staleLock != null && staleLock.CheckedOutDuringLock) };
                }
                else // Attempt to relock it
                {
                    // Relock it if it is not expired
                    if ((Locks.ContainsKey(requestData.RawID)) && (!string.IsNullOrWhiteSpace(Locks[requestData.RawID].Lock)) && (Locks[requestData.RawID].Lock.Equals(xWOPILock)))
                    {
                        Locks[requestData.RawID].DateCreated = DateTime.UtcNow;
                    }
                    else // If it is not expired and it is not by the same session, send back the lock mismatch
                    {
                        LockInfo currentLock;
                        currentLock = Locks[requestData.RawID];
                        ReturnLockMismatch(context.Response, currentLock.Lock, "Already Locked...");
                        return;
                    }
                }
                //new version required for office online to know which file was locked
                var fileDetails = fileHandler.GetFileInfo(refFile.toMFType(), targetId);
                context.Response.Headers["X-WOPI-ItemVersion"] = ((fileDetails.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            } catch(Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
                return;
            }
            ReturnSuccess(context.Response);
        }

        /// <summary>
        /// Moves a lock's timestamp forward when the client presents the lock it holds. Runs under
        /// the Locks monitor; unlike Lock it does not look at expiry.
        /// </summary>
        private void HandleRefreshLockRequest(HttpContext context, WopiRequest requestData)
        {
            // Get the X-WOPI-Lock header from the request header and process it
            String xWOPILock;
            requestData.headers.TryGetValue("X-WOPI-Lock", out xWOPILock);
            log(xWOPILock, true);
            // Check if the file is locked, and it is the same lockid, if not, send back file not locked
            if (!Locks.ContainsKey(requestData.RawID))
            {
                ReturnLockMismatch(context.Response);
                return;
            }

            // A stored non-blank lock that differs from the header gives 409; a blank stored lock
            // skips both this check and the refresh below, and the request still succeeds.
            if ((Locks.ContainsKey(requestData.RawID)) && (!string.IsNullOrWhiteSpace(Locks[requestData.RawID].Lock)) && Locks[requestData.RawID].Lock != xWOPILock) // locks can only be refreshed with given lockID
            {
                ReturnLockMismatch(context.Response, Locks[requestData.RawID].Lock);
                return;
            }

            // If a LockInfo exists and it is the same session even if it is expired, relock it
            LockInfo currentLock;
            var hasLock = Locks.TryGetValue(requestData.RawID, out currentLock);
            if (hasLock && !string.IsNullOrEmpty(currentLock.Lock))
            {
                currentLock.DateCreated = DateTime.UtcNow;
            }
            // Action for refreshing the lock doesn't appear to do anything
            ReturnSuccess(context.Response);
        }

        /// <summary>
        /// Releases a lock when its value matches: checks the object back in if the lock had
        /// checked it out, removes the entry and returns the new version stamp. Runs under the
        /// Locks monitor.
        /// </summary>
        private void HandleUnlockRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);
            try
            {
                var xWOPILock = requestData.headers["X-WOPI-Lock"];
                log(xWOPILock, true);
                if (Locks.ContainsKey(requestData.RawID))
                {
                    LockInfo currentLock;
                    Locks.TryGetValue(requestData.RawID, out currentLock);
                    // Values are compared exactly; a missing X-WOPI-Lock header has already thrown
                    // at the indexer and become 500.
                    if (currentLock.Lock == xWOPILock)
                    {
                        var refFile = requestData.objVer;
                        refFile.Version = -1;
                        var objVer = objHandler.GetObject(refFile.toMFType());
                        refFile = objVer.ObjVer;
                        // If another user now holds the check-out, the stale lock entry is still
                        // removed before the 409 is returned.
                        if (objVer.ObjectCheckedOut && (!objVer.ObjectCheckedOutToThisUser))
                        {
                            ReturnLockMismatch(context.Response, objVer.CheckedOutToUserName);
                            Locks.Remove(requestData.RawID);
                            return;
                        }
                        // Only a check-out made by the lock handler is undone here; a check-out
                        // that existed before the lock is left alone.
                        if (currentLock.CheckedOutDuringLock)
                        {
                            refFile = objHandler.SetCheckOutStatus(refFile.toMFType(), CyviRel.Web.Service.Structs.MFCheckOutStatus.MFCheckOutStatusCheckedIn).ObjVer;
                        }
                        // remove the lock
                        Locks.Remove(requestData.RawID);
                        String targetId = null;
                        if (refFile.ID != 0)
                        {
                            targetId = requestData.File.IdAsString();
                        }
                        else
                        {
                            targetId = "U" + Uri.EscapeDataString(requestData.File.ExternalRepositoryFileID);
                        }
                        var fileDetails = fileHandler.GetFileInfo(refFile.toMFType(), targetId);
                        context.Response.Headers["X-WOPI-ItemVersion"] = ((fileDetails.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                    }
                    else
                    {
                        ReturnLockMismatch(context.Response, currentLock.Lock);
                        return;
                    }
                }
                else
                {
                    // Unlocking a file with no stored lock gives 409 with an empty lock header.
                    ReturnLockMismatch(context.Response);
                    return;
                }
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
                return;
            }
            ReturnSuccess(context.Response);
        }

        /// <summary>
        /// Swaps the stored lock for a new value when the client presents the old one, keeping the
        /// check-out record. Runs under the Locks monitor; expiry is not checked, so an expired
        /// entry can still be swapped.
        /// </summary>
        private void HandleUnlockAndRelockRequest(HttpContext context, WopiRequest requestData)
        {
            String xWOPILock = requestData.headers["X-WOPI-Lock"];
            String xWOPILockOld = requestData.headers["X-WOPI-OldLock"];
            LockInfo currentLock;
            if (Locks.TryGetValue(requestData.RawID, out currentLock))
            {
                if (currentLock.Lock == xWOPILockOld)
                {
                    Locks.Remove(requestData.RawID);
                    // The new entry gets a fresh timestamp, and CheckedOutDuringLock is copied so
                    // the eventual unlock still checks the object in.
                    Locks[requestData.RawID] = new LockInfo() { Lock = xWOPILock, DateCreated = DateTime.UtcNow, CheckedOutDuringLock = currentLock.CheckedOutDuringLock };
                }
                else
                {
                    ReturnLockMismatch(context.Response, currentLock.Lock);
                    return;
                }
            }
            else
            {
                // A relock with no stored lock gives 404 rather than 409.
                ReturnFileUnknown(context.Response);
                return;
            }
            // Should send back success
            ReturnSuccess(context.Response);
        }

        private void HandleCheckEcosystemRequest(HttpContext context)
        {
            // Eventually this should return the ecosystem that it is connected to though it isn't fully implemented yet
            context.Response.Write("{}");
            // Answers with an empty JSON object and 200.
            context.Response.ContentType = "application/json";
            ReturnSuccess(context.Response);
        }

        /// <summary>
        /// Issues a token scoped to the vault's container root and returns a container pointer
        /// whose URL carries that token, with the vault's name as the container name.
        /// </summary>
        private void HandleGetRootContainerRequest(HttpContext context, WopiRequest requestData)
        {
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            try
            {
                // Return the container information for the vault
                var VaultGUID = requestData.VaultGUID;
                var tokenInfo = GetTokenRequestData(context.Request, requestData);
                // This EndpointURL becomes the token's scope: ValidateAccess later admits only
                // request paths equal to or below it, so the pointer's token works for this
                // vault's containers only.
                tokenInfo.Add("EndpointURL", requestData.ServerAddress + "/wopi.ashx/containers/" + VaultGUID);
                var jsonTokenInfo = JsonConvert.SerializeObject(tokenInfo);
                var token = sessionHandler.GetTempAuthenticationToken(jsonTokenInfo);

                var response = new ContainerOperationResponse();
                response.ContainerPointer = new ContainerPointer();
                response.ContainerInfo = new ContainerInfo();
                response.ContainerPointer.Url = String.Concat(tokenInfo["EndpointURL"], "?access_token=", token);
                response.ContainerPointer.Name = sessionHandler.GetVault().Name;
                response.ContainerInfo.Name = sessionHandler.GetVault().Name;
                response.ContainerInfo.LicenseCheckForEditIsEnabled = true;
                response.ContainerInfo.IsEduUser = false;
                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                var jsonResponse = JsonConvert.SerializeObject(response, settings);
                context.Response.Write(jsonResponse);
                context.Response.ContentType = "application/json";

                ReturnSuccess(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Logs in to the only vault available and returns the ecosystem URL with a freshly issued
        /// token plus the user's ID, sign-in name and display name.
        /// </summary>
        private void HandleBootstrapRequest(HttpContext context, WopiRequest requestData)
        {
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            try
            {
                // It appears AzureWAC will allow us to work with multiple vaults but this may introduce some issues
                // If there are more than one vault, then claim there are 0 vaults available.
                var vaults = sessionHandler.GetVaults();
                // Exactly one vault is required; zero or several throw ArgumentException, which
                // the catch turns into 500.
                if (vaults.Count() == 1)
                {
                    //login
                    var vault = sessionHandler.LogIn(vaults[0]);

                    var sessionInfo = sessionHandler.GetSessionInfo();

                    //return a requestData structure
                    string serverAddress = null;
                    // The server address comes from the X-ServerAddress header; when it is absent
                    // the value stays null and the endpoint URL begins directly with "/wopi.ashx".
                    requestData.headers.TryGetValue("X-ServerAddress", out serverAddress);
                    requestData.ServerAddress = serverAddress;
                    // Braces are stripped from the vault GUID so it matches the bare form used in
                    // URL path segments.
                    requestData.VaultGUID = vault.GUID.Replace("{", "").Replace("}", "");
                    var tokenInfo = GetTokenRequestData(context.Request, requestData);
                    tokenInfo.Add("EndpointURL", requestData.ServerAddress + "/wopi.ashx/ecosystem");
                    var jsonTokenInfo = JsonConvert.SerializeObject(tokenInfo);
                    var token = sessionHandler.GetTempAuthenticationToken(jsonTokenInfo);

                    var response = new BootstrapResponse();
                    response.Bootstrap = new BootstrapData();
                    response.Bootstrap.EcosystemUrl = String.Concat(tokenInfo["EndpointURL"], "?access_token=", token);
                    response.Bootstrap.UserId = sessionInfo.UserID.ToString();
                    response.Bootstrap.SignInName = sessionInfo.AccountName;
                    response.Bootstrap.UserFriendlyName = (sessionInfo.FullName != null) ? sessionInfo.FullName : "";

                    var settings = new JsonSerializerSettings();
                    settings.NullValueHandling = NullValueHandling.Ignore;
                    var jsonResponse = JsonConvert.SerializeObject(response, settings);
                    context.Response.Write(jsonResponse);
                    context.Response.ContentType = "application/json";

                    ReturnSuccess(context.Response);
                } else
                {
                    throw new ArgumentException();
                }

            }
            catch (UnauthorizedAccessException ex)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Reissues an access token for the single vault, scoped to the file or container named in
        /// X-WOPI-WopiSrc, and returns it with its expiry together with fresh bootstrap data.
        /// </summary>
        private void HandleGetNewAccessTokenRequest(HttpContext context, WopiRequest requestData)
        {
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            var fileHandler = RestHandler.Acquire<FileHandler>(HttpContext.Current);
            try
            {
                // It appears AzureWAC will allow us to work with multiple vaults but this may introduce some issues
                // If there are more than one vault, then claim there are 0 vaults available.
                var vaults = sessionHandler.GetVaults();
                if (vaults.Count() == 1)
                {
                    //login
                    var vault = sessionHandler.LogIn(vaults[0]);
                    var sessionInfo = sessionHandler.GetSessionInfo();

                    //return a requestData structure
                    string serverAddress = null;
                    requestData.headers.TryGetValue("X-ServerAddress", out serverAddress);
                    requestData.ServerAddress = serverAddress;
                    requestData.VaultGUID = vault.GUID.Replace("{", "").Replace("}", "");
                    var tokenInfo = GetTokenRequestData(context.Request, requestData);
                    // Folder URL by default
                    tokenInfo.Add("EndpointURL", requestData.ServerAddress + "/wopi.ashx/ecosystem");
                    var jsonTokenInfo = JsonConvert.SerializeObject(tokenInfo);
                    var token = sessionHandler.GetTempAuthenticationToken(jsonTokenInfo);

                    var response = new BootstrapResponse();
                    response.Bootstrap = new BootstrapData();
                    response.AccessTokenInfo = new AccessTokenData();
                    response.Bootstrap.EcosystemUrl = String.Concat(tokenInfo["EndpointURL"], "?access_token=", token);
                    response.Bootstrap.UserId = sessionInfo.UserID.ToString();
                    response.Bootstrap.SignInName = sessionInfo.AccountName;
                    response.Bootstrap.UserFriendlyName = sessionInfo.FullName;

                    String wopiSrc;
                    requestData.headers.TryGetValue("X-WOPI-WopiSrc", out wopiSrc);
                    // The header value is used without a null check; when it is missing the call
                    // throws and the catch returns 500.
                    var path = wopiSrc.Substring(wopiSrc.IndexOf(WopiPath) + WopiPath.Length);
                    if (path.StartsWith("/")) { path = path.Substring(1); }
                    // For file var uri the format is files/{vaultGUID}/{objectType};{objectID};{fileID}
                    if (path.StartsWith(FilesRequestPath))
                    {
                        // A file source decodes to "{vault}/{type};{id};{file}"; the part after
                        // the first '/' splits into type, object ID and file ID, e.g. "v1/0;12;3"
                        // gives object type 0, ID 12 at its latest version and file "3".
                        var idPath = HttpUtility.UrlDecode(path.Substring(FilesRequestPath.Length));
                        var splitPaths = idPath.Substring(idPath.IndexOf('/') + 1).Split(';');
                        var objVer = fileHandler.Parser.GetObjVer(splitPaths[0], splitPaths[1], "latest");
                        var fileDetails = fileHandler.GetFileInfo(objVer, splitPaths[2]);
                        //return a requestData structure
                        tokenInfo = GetTokenRequestData(context.Request, requestData);
                        // The claims are rebuilt so the ecosystem endpoint added above is replaced
                        // by the WOPI source; the new token then passes ValidateAccess only for
                        // paths under that source.
                        tokenInfo.Add("EndpointURL", wopiSrc);
                        tokenInfo.Add("ObjVer", (new ObjVer(objVer)));
                        tokenInfo.Add("fileObj", fileDetails);
                    }
                    // For folder container uri's the format is containers/{vaultGUID}/{objectType};{objectID} or containers/{vaultGUID} for the root
                    else
                    {
                        tokenInfo = GetTokenRequestData(context.Request, requestData);
                        tokenInfo.Add("EndpointURL", wopiSrc);
                        var idPath = HttpUtility.UrlDecode(path.Substring(ContainersRequestPath.Length));
                        var splitPaths = idPath.Split('/');
                        // A container source gets an object version only when it has at least two
                        // segments and the last one starts with a digit; e.g. "v1/0;5" gives type
                        // 0, ID 5, while the bare vault root "v1" gets none.
                        if (splitPaths.Count() > 1 && Regex.IsMatch(splitPaths.Last(), @"^\d"))
                        {
                            var ids = splitPaths.Last().Split(';');
                            var objVer = fileHandler.Parser.GetObjVer(ids[0], ids[1], "latest");
                            tokenInfo.Add("ObjVer", (new ObjVer(objVer)));
                        }
                    }
                    // Generate new access token with values from user ID, and document ID + wopisrc
                    jsonTokenInfo = JsonConvert.SerializeObject(tokenInfo);
                    token = sessionHandler.GetTempAuthenticationToken(jsonTokenInfo);
                    response.AccessTokenInfo.AccessToken = token;
                    // The expiry returned to the client is the one written into the token's
                    // claims, so the two cannot differ.
                    response.AccessTokenInfo.AccessTokenExpiry = (Int64)tokenInfo["AccessTokenExpiry"];

                    var settings = new JsonSerializerSettings();
                    settings.NullValueHandling = NullValueHandling.Ignore;
                    var jsonResponse = JsonConvert.SerializeObject(response, settings);
                    context.Response.Write(jsonResponse);
                    context.Response.ContentType = "application/json";
                    ReturnSuccess(context.Response);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }

        /// <summary>
        /// Returns the ecosystem URL carrying a new token scoped to the ecosystem endpoint, built
        /// from the same claims as the current request.
        /// </summary>
        private void HandleGetEcosystemRequest(HttpContext context, WopiRequest requestData)
        {
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            try
            {
                // Return the container information for the vault
                var response = new EcosystemResponse();
                var tokenInfo = GetTokenRequestData(context.Request, requestData);
                tokenInfo.Add("EndpointURL", requestData.ServerAddress + "/wopi.ashx/ecosystem");

                // Make the new token
                var jsonTokenInfo = JsonConvert.SerializeObject(tokenInfo);
                var token = sessionHandler.GetTempAuthenticationToken(jsonTokenInfo);
                response.Url = String.Concat(tokenInfo["EndpointURL"], "?access_token=", token);

                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                var jsonResponse = JsonConvert.SerializeObject(response, settings);
                context.Response.Write(jsonResponse);
                context.Response.ContentType = "application/json";

                ReturnSuccess(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }
        #endregion

        #region Utility functions
        /// <summary>
        /// Returns a name that no file of the object version already uses, by inserting "_1" before
        /// the last dot and trying again: "a.docx" taken gives "a_1.docx", and if that is taken
        /// too, "a_1_1.docx". A name without a dot gets "_1" at its end.
        /// </summary>
        private static String ValidateFileName(CyviRelAPI.ObjectVersion objectVersion, String filename)
        {
            foreach (CyviRelAPI.ObjectFile f in objectVersion.Files)
            {
                if ((String.IsNullOrEmpty(f.Extension) ? f.Title : f.Title + "." + f.Extension) == filename)
                {
                    var lastIndex = filename.LastIndexOf(".");
                    lastIndex = lastIndex != -1 ? lastIndex : filename.Length;
                    filename = ValidateFileName(objectVersion, filename.Insert(lastIndex, "_1"));
                    break;
                }
            }

            return filename;
        }

        private static Boolean ValidateWopiProofKey(HttpRequest request)
        {
            return true;
        }

        /// <summary>
        /// Bootstrap and token-refresh requests skip every check because their handlers log in
        /// themselves; all other requests need application and vault logins, an unexpired token, a
        /// path inside the token's endpoint and a non-blank access_token.
        /// </summary>
        private Boolean ValidateAccess(HttpRequest request, WopiRequest requestData, Boolean writeAccessRequired)
        {
            if (requestData.Type == RequestType.WopiBootstrapper || requestData.Type == RequestType.GetNewAccessToken) { return true; }
            if (!logicContext.IsLoggedOnToApplication || !logicContext.IsLoggedOnToVault)
            {
                return false;
            }
            // Check the expiry of the JWT session. Expiry is in UNIX time
            if (requestData.AccessTokenExpiry != 0)
            {
                // Expiry is milliseconds since the Unix epoch in UTC; a value of 0 means the token
                // carries no expiry and this check is skipped.
                DateTime accessTokenExpiry = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(requestData.AccessTokenExpiry);
                // if over the expiry, then we disallow the request completely
                if (DateTime.UtcNow > accessTokenExpiry)
                {
                    return false;
                }
            }
            // fix for utf characters
            if (requestData.EndpointURL != null)
            {
                // url decode from the wopi and request URL because the RequestURL seems to be UrlDecoded already
                var localAbsPath = new Uri(requestData.EndpointURL).AbsolutePath;
                var tokenPath = HttpUtility.UrlDecode(localAbsPath);
                var requestPath = HttpUtility.UrlDecode(request.Url.AbsolutePath);
                // The request path must equal the token's path or lie beneath it at a '/'
                // boundary: a token for ".../containers/v1" admits
                // ".../containers/v1/0;5/children" but not ".../containers/v12".
                if (requestPath != tokenPath && !requestPath.StartsWith(tokenPath.TrimEnd('/') + "/"))
                {
                    return false;
                }
            }
            return (!string.IsNullOrWhiteSpace(requestData.AccessToken));
        }
        #endregion

        #region Request helper functions
        /// <summary>
        /// Collects the claims a new temporary token carries: vault, server address, the caller's
        /// session identity and an expiry. The callers then add an EndpointURL that limits where
        /// the token may be used.
        /// </summary>
        private Dictionary<String, Object> GetTokenRequestData(HttpRequest request, WopiRequest requestData)
        {
            // x-computername is used because identifying sessions via GARTANO hostnames causes issues with AzureWAC where it changes, but computername stays the same
            var tokenInfo = new Dictionary<String, Object>();
            tokenInfo.Add("VaultGUID", requestData.VaultGUID);
            tokenInfo.Add("ServerAddress", requestData.ServerAddress);
            if (requestData.headers.ContainsKey("Authorization"))
            {
                // With an Authorization header, the X-ComputerName and X-SessionID headers are
                // read through the indexer, which throws if either is missing.
                tokenInfo.Add("ComputerName", requestData.headers["X-ComputerName"]);
                tokenInfo.Add("SessionIdentifier",requestData.headers["X-SessionID"]);
                tokenInfo.Add("Authorization", requestData.headers["Authorization"]);
            }
            else
            {
                // Without an Authorization header, the ASP.NET session cookie value identifies the
                // session instead.
                tokenInfo.Add("sessionID", request.Cookies.Get("ASP.NET_SessionId").Value);
            }
            tokenInfo.Add("AccessTokenExpiry", GetAccessTokenExpiryDate(requestData));
            return tokenInfo;
        }

        /// <summary>
        /// Reuses the current token's expiry so a reissued token never outlives the one it came
        /// from; without one, the expiry is now plus the session timeout, as milliseconds since the
        /// Unix epoch.
        /// </summary>
        private Int64 GetAccessTokenExpiryDate(WopiRequest requestData)
        {
            var expiry = requestData.AccessTokenExpiry;
            if (expiry == 0)
            {
                var sessionTimeout = 0;
                var sessionStateConfigSetting = (System.Web.Configuration.SessionStateSection)ConfigurationManager.GetSection("system.web/sessionState");
                // Lets use the setting for the vault first, then use the application setting from the web config
                if (logicContext.Options != null && logicContext.Options.SessionTimeout != -1)
                {
                    sessionTimeout = logicContext.Options.SessionTimeout;
                } else if (sessionStateConfigSetting != null)
                {
                    sessionTimeout = (int)sessionStateConfigSetting.Timeout.TotalMinutes;
                }
                var expiryDate = DateTime.Now.AddMinutes(sessionTimeout);
                // The local time is converted to UTC before the epoch is subtracted, so the value
                // lines up with the UTC comparison in ValidateAccess.
                expiry = (Int64)expiryDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }
            return expiry;
        }
        #endregion

        #region WOPI response helper functions
        private static void ReturnSuccess(HttpResponse response)
        { ReturnStatus(response, 200, "Success"); }

        private static void ReturnInvalidToken(HttpResponse response)
        { ReturnStatus(response, 401, "Invalid Token"); }

        /// <summary>
        /// Used both for files that cannot be found and for UnauthorizedAccessException, so the
        /// client sees the same 404 in both cases.
        /// </summary>
        private static void ReturnFileUnknown(HttpResponse response)
        { ReturnStatus(response, 404, "File Unknown/User Unauthorized"); }

        /// <summary>
        /// The X-WOPI-Lock header is always set, empty when no current lock is known; the failure
        /// reason header is added only when a reason is given.
        /// </summary>
        private static void ReturnLockMismatch(HttpResponse response, String existingLock = null, String reason = null)
        {
            response.Headers["X-WOPI-Lock"] = existingLock ?? String.Empty;
            if (!String.IsNullOrEmpty(reason))
            {
                response.Headers["X-WOPI-LockFailureReason"] = reason;
            }
            ReturnStatus(response, 409, "Lock mismatch/Locked by another interface");
        }

        private static void ReturnConflictError(HttpResponse response)
        { ReturnStatus(response, 409, "Conflict"); }

        /// <summary>
        /// An empty message is replaced by "Server Error", so every 500 carries a description.
        /// </summary>
        private static void ReturnServerError(HttpResponse response, String ErrorMessage = "")
        { ErrorMessage = (ErrorMessage.Length > 0) ? ErrorMessage : "Server Error"; ReturnStatus(response, 500, ErrorMessage); }

        private static void ReturnUnsupported(HttpResponse response)
        { ReturnStatus(response, 501, "Unsupported"); }

        /// <summary>
        /// Logs the description, sets the status code and writes the description as the status
        /// text, keeping the first 511 characters of longer ones. Any exception here is logged and
        /// swallowed, so a response that can no longer be changed does not fail the request.
        /// </summary>
        private static void ReturnStatus(HttpResponse response, Int32 code, string description)
        {
            try
            {
                //Write the description the logs
                if (description.Length > 0) { log(description); }
                //Then continue to Status Returns
                response.StatusCode = code;
                //Limit the description to 512 characters for backwards compatability
                if (description.Length > 0)
                {
                    if (description.Length > 511) { response.StatusDescription = description.Substring(0, 511); }
                    else
                    { response.StatusDescription = description; }
                }
            }
            catch (Exception ex) { log(ex); }
        }
        #endregion
    }
}
