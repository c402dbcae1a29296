/*
 * Holds one parsed WOPI request: the operation type, the access token and the information it
 * resolved to, the target Id and vault, and the server and endpoint addresses used when building
 * URLs back to the service. The container handlers read Id, VaultGUID, headers, ServerAddress and
 * objVer from it.
 */
using System;
using System.Collections.Generic;
using CyviRel.Web.Service.Structs;
using Newtonsoft.Json.Linq;

namespace GARTANO
{
    /// <summary>
    /// None is value 0, so a new request's Type is None until it is set.
    /// </summary>
    public enum RequestType
    {
        None,
        CheckFileInfo,
        Lock,
        Unlock,
        RefreshLock,
        UnlockAndRelock,
        GetFile,
        PutFile,
        CheckEcosystem,
        GetRootContainer,
        CheckContainerInfo,
        EnumerateChildren,
        EnumerateAncestors,
        EnumerateAncestorsInformation,
        GetEcosystem,
        CreateChildFile,
        WopiBootstrapper,
        GetNewAccessToken,
        PutRelativeFile,
        Cobalt,
        DeleteFile,
        ReadSecureFile,
        GetRestrictedLink,
        RevokeRestrictedLink,
        GetShareUrl,
        RenameFile
    }

    public class WopiRequest
    {
        public RequestType Type { get; set; }
        /// <summary>
        /// The enum member's name, e.g. "CheckFileInfo" for RequestType.CheckFileInfo.
        /// </summary>
        public String TypeToString { get { return Type.ToString(); } }
        public String AccessToken { get; set; }
        /// <summary>
        /// For container requests this is empty for the vault root, or "{objectType};{objectID}",
        /// which GetContainerObjVer splits on ';'.
        /// </summary>
        public String Id { get; set; }
        public String RawID { get; set; }
        // The access token's information, null when the token is unknown
        public JObject objInfo { get; set; }
        // Request headers; names arrive re-cased behind some hosts, so they are looked up without regard to case
        public Dictionary<String, String> headers { get; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        public String VaultGUID { get; set; }
        public ObjVer objVer { get; set; }
        public ObjectFile File { get; set; }
        public String Action { get; set; }
        public Boolean HistoryView { get; set; }
        public String MainAppURL { get; set; }
        public String WopiEndPoint { get; set; }
        public Boolean isSharedFile { get; set; }
        public Boolean isCoauthor { get; set; }
        public String ServerAddress { get; set; }
        public String EndpointURL { get; set; }
        public String ViewPath { get; set; }
        public Int64 AccessTokenExpiry { get; set; }
    }
}
