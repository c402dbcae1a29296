// Stand-in for MFWS.RestHandlers and MFWS.Utils, the document server's REST layer, over the vault store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Structs;

namespace MFWS.RestHandlers
{
    public abstract class RestHandler
    {
        internal HttpContext Context;
        internal MFLogic.LogicContext Logic;

        public MFWS.Utils.Parser Parser { get; } = new MFWS.Utils.Parser();

        public static T Acquire<T>(HttpContext context) where T : RestHandler, new()
        {
            var handler = new T();
            handler.Context = context;
            handler.Logic = MFLogic.LogicContext.Acquire(context);
            return handler;
        }
    }

    public class ObjectHandler : RestHandler
    {
        public ObjectVersion GetObject(CyviRelAPI.ObjVer objVer)
        {
            return Logic.Store((store, userID) => { var item = store.Find(objVer); return store.Describe(item, store.VersionOf(item, objVer), userID); });
        }

        public PropertyValue GetSinglePropertyValue(CyviRelAPI.ObjVer objVer, string propertyDef)
        {
            if (propertyDef != CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy.ToString("D")) { throw new ArgumentException("Unknown property " + propertyDef); }
            return Logic.Store((store, userID) => new PropertyValue { Value = new TypedValue { SerializedValue = store.Find(objVer).CreatedBy.ToString() } });
        }

        public EffectivePermissions GetEffectivePermissions(CyviRelAPI.ObjVer objVer)
        {
            return Logic.Store((store, userID) => new EffectivePermissions { Read = true, Edit = store.CanEdit(store.Find(objVer)) });
        }

        public ObjectVersion SetCheckOutStatus(CyviRelAPI.ObjVer objVer, MFCheckOutStatus status)
        {
            return Logic.Store((store, userID) =>
            {
                var item = store.Find(objVer);
                if (status == MFCheckOutStatus.MFCheckOutStatusCheckedOut) { store.CheckOut(item, userID); } else { store.CheckIn(item, userID); }
                return store.Describe(item, item.Versions.Count, userID);
            });
        }

        /// <summary>The latest versions of the folders and documents in a folder (ID 0: the root folder).</summary>
        public List<ObjectVersion> GetChildren(CyviRelAPI.ObjVer folder)
        {
            return Logic.Store((store, userID) => store.Children(folder).Select(i => store.Describe(i, i.Versions.Count, userID)).ToList());
        }

        /// <summary>The folder holding the object; null when the root folder holds it.</summary>
        public ObjectVersion GetParent(CyviRelAPI.ObjVer objVer)
        {
            return Logic.Store((store, userID) => { var item = store.Parent(objVer); return (item == null) ? null : store.Describe(item, item.Versions.Count, userID); });
        }

        public ObjectVersion CreateObject(CyviRelAPI.ObjVer folder, string fileName)
        {
            return Logic.Store((store, userID) => store.Describe(store.Create(folder, fileName, userID), 1, userID));
        }
    }

    public class FileHandler : RestHandler
    {
        public ObjectFile GetFileInfo(CyviRelAPI.ObjVer objVer, string fileId)
        {
            return Logic.Store((store, userID) => { var item = store.Find(objVer); return store.DescribeFile(item, store.VersionOf(item, objVer), fileId); });
        }

        /// <summary>Writes the file to the response.</summary>
        public void DownloadFile(CyviRelAPI.ObjVer objVer, string fileId)
        {
            var path = Logic.Store((store, userID) =>
            {
                var item = store.Find(objVer);
                store.DescribeFile(item, store.VersionOf(item, objVer), fileId);
                return store.Content(item, store.VersionOf(item, objVer));
            });
            Context.Response.ContentType = "application/octet-stream";
            Context.Response.BinaryWrite(File.ReadAllBytes(path));
        }

        public UploadInfo StartUploadSession(UploadInfo uploadInfo)
        {
            Logic.Store((store, userID) => 0);
            uploadInfo.UploadID = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(UploadPath(uploadInfo.UploadID)));
            File.WriteAllBytes(UploadPath(uploadInfo.UploadID), new byte[0]);
            return uploadInfo;
        }

        /// <summary>Adds the request body to the upload.</summary>
        public UploadInfo UploadBlock(string uploadId)
        {
            using (var upload = new FileStream(UploadPath(uploadId), FileMode.Append))
            {
                Context.Request.InputStream.CopyTo(upload);
            }
            return new UploadInfo { UploadID = uploadId, Size = new FileInfo(UploadPath(uploadId)).Length };
        }

        public ObjectVersion EndUploadSession(string uploadId, string fileId, string version, string size, ObjVer objVer)
        {
            var mfObjVer = objVer.toMFType();
            return Logic.Store((store, userID) => { var item = store.Find(mfObjVer); return store.Replace(item, store.VersionOf(item, mfObjVer), fileId, version, UploadPath(uploadId), size, userID); });
        }

        private string UploadPath(string uploadId)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(uploadId, "^[0-9a-f]{32}$")) { throw new FileNotFoundException("No such upload: " + uploadId); }
            return Path.Combine(Logic.AppData, "uploads", uploadId);
        }
    }

    public class SessionHandler : RestHandler
    {
        /// <summary>A new token for the token information; ParseRequest reads the information back from application state.</summary>
        public string GetTempAuthenticationToken(string tokenInfo)
        {
            if (!Logic.IsLoggedOnToApplication) { throw new UnauthorizedAccessException(); }
            var token = Guid.NewGuid().ToString("N");
            Context.Application[token] = tokenInfo;
            return token;
        }

        public List<Vault> GetVaults()
        {
            if (!Logic.IsLoggedOnToApplication) { throw new UnauthorizedAccessException(); }
            return new List<Vault> { Logic.VaultInfo };
        }

        public Vault LogIn(Vault vault)
        {
            if (!Logic.LogInToVault(vault.GUID)) { throw new UnauthorizedAccessException(); }
            return Logic.VaultInfo;
        }

        public Vault GetVault()
        {
            if (!Logic.IsLoggedOnToVault) { throw new UnauthorizedAccessException(); }
            return Logic.VaultInfo;
        }

        public SessionInfo GetSessionInfo()
        {
            if (!Logic.IsLoggedOnToApplication) { throw new UnauthorizedAccessException(); }
            var user = Logic.CurrentAuthenticationToken.Username;
            return new SessionInfo { UserID = Logic.Vault.CurrentLoggedInUserID, AccountName = user, FullName = user };
        }
    }
}

namespace MFWS.Utils
{
    public static class Helper
    {
        /// <summary>The header's value, null when absent.</summary>
        public static string GetRequestHeaderValue(NameValueCollection headers, string name)
        {
            return headers[name];
        }
    }

    public class Parser
    {
        public CyviRelAPI.ObjVer GetObjVer(string type, string id, string version)
        {
            return new CyviRelAPI.ObjVer { Type = Convert.ToInt32(type), ID = Convert.ToInt32(id), Version = version == "latest" ? -1 : Convert.ToInt32(version) };
        }
    }
}
