// Stand-in for CyviRel.Web.Service.Structs, the data types of the document server's web layer.
using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }

        public ObjVer() { }

        public ObjVer(CyviRelAPI.ObjVer objVer)
        {
            Type = objVer.Type;
            ID = objVer.ID;
            Version = objVer.Version;
        }

        public CyviRelAPI.ObjVer toMFType()
        {
            return new CyviRelAPI.ObjVer { Type = Type, ID = ID, Version = Version };
        }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public string EscapedName { get; set; }
        public long Size { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
        public DateTime LastModified { get; set; }
        public string ExternalRepositoryFileID { get; set; }

        public string IdAsString() { return ID.ToString(); }

        public string VersionAsString() { return Version.ToString(); }

        public CyviRelAPI.FileVer toMFType()
        {
            return new CyviRelAPI.FileVer { ID = ID, Version = Version };
        }
    }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; }
        public string Title { get; set; }
        public List<ObjectFile> Files { get; set; }
        public bool ObjectCheckedOut { get; set; }
        public bool ObjectCheckedOutToThisUser { get; set; }
        public bool ThisVersionLatestToThisUser { get; set; }
        public string CheckedOutToUserName { get; set; }
        public int ObjectCapabilityFlags { get; set; }
    }

    public enum MFCheckOutStatus
    {
        MFCheckOutStatusCheckedIn,
        MFCheckOutStatusCheckedOut
    }

    public class TypedValue
    {
        public string SerializedValue { get; set; }
    }

    public class PropertyValue
    {
        public TypedValue Value { get; set; }
    }

    public class EffectivePermissions
    {
        public bool Read { get; set; }
        public bool Edit { get; set; }
    }

    public class UploadInfo
    {
        public string UploadID { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public long Size { get; set; }
    }

    public class Vault
    {
        public string GUID { get; set; }
        public string Name { get; set; }
    }

    public class SessionInfo
    {
        public int UserID { get; set; }
        public string AccountName { get; set; }
        public string FullName { get; set; }
    }

    public class CheckFileInfoResponse
    {
        public string BaseFileName { get; set; }
        public string BreadcrumbDocName { get; set; }
        public string FileExtension { get; set; }
        public string OwnerId { get; set; }
        public string Version { get; set; }
        public string LastModifiedTime { get; set; }
        public long Size { get; set; }
        public bool LicenseCheckForEditIsEnabled { get; set; }
        public bool IsEduUser { get; set; }
        public string BreadcrumbBrandName { get; set; }
        public string BreadcrumbBrandUrl { get; set; }
        public bool SupportsLocks { get; set; }
        public bool SupportsUpdate { get; set; }
        public bool UserCanWrite { get; set; }
        public bool ReadOnly { get; set; }
        public bool UserCanNotWriteRelative { get; set; }
        public bool SupportsEcosystem { get; set; }
        public string UserId { get; set; }
        public string UserFriendlyName { get; set; }
        public string CloseUrl { get; set; }
        public string PostMessageOrigin { get; set; }
        public bool ClosePostMessage { get; set; }
        public bool CloseButtonClosesWindow { get; set; }
        public string HostEditUrl { get; set; }
        public string HostViewUrl { get; set; }
    }

    public class ContainerPointer
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }

    public class ContainerInfo
    {
        public string Name { get; set; }
        public bool LicenseCheckForEditIsEnabled { get; set; }
        public bool IsEduUser { get; set; }
    }

    public class ContainerOperationResponse
    {
        public ContainerPointer ContainerPointer { get; set; }
        public ContainerInfo ContainerInfo { get; set; }
    }

    public class BootstrapData
    {
        public string EcosystemUrl { get; set; }
        public string UserId { get; set; }
        public string SignInName { get; set; }
        public string UserFriendlyName { get; set; }
    }

    public class AccessTokenData
    {
        public string AccessToken { get; set; }
        public long AccessTokenExpiry { get; set; }
    }

    public class BootstrapResponse
    {
        public BootstrapData Bootstrap { get; set; }
        public AccessTokenData AccessTokenInfo { get; set; }
    }

    public class EcosystemResponse
    {
        public string Url { get; set; }
    }
}
