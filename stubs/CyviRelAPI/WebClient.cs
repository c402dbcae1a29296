// Stand-in for CyviRelAPI, the document server's COM API: the members the WOPI handler and its web layer use.
using System;
using System.Collections.Generic;

namespace CyviRelAPI
{
    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefCreatedBy = 25
    }

    public enum MFSharedLinkType
    {
        MFSharedLinkTypeAuthenticatedAnyVersion
    }

    public partial class Vault
    {
        public int CurrentLoggedInUserID { get; set; }
        public SessionInfo SessionInfo { get; set; }
        public VaultSharedLinkOperations SharedLinkOperations { get; set; }
        public VaultObjectOperations ObjectOperations { get; set; }
    }

    [Serializable]
    public partial class SessionInfo
    {
        public bool LicenseAllowsModifications { get; set; }
    }

    public partial interface VaultSharedLinkOperations
    {
        SharedLinkInfo CreateSharedLink(SharedLinkInfo sharedLinkInfo);
    }

    public partial interface VaultObjectOperations
    {
        ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion, bool updateFromServer);
    }

    public partial class SharedLinkInfo
    {
        public MFSharedLinkType LinkType { get; set; }
        public ObjVer ObjVer { get; private set; }
        public FileVer FileVer { get; private set; }
        public string AccessKey { get; set; }

        public void Set(ObjVer objVer, FileVer fileVer)
        {
            ObjVer = objVer;
            FileVer = fileVer;
        }
    }

    public partial class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
    }

    public partial class FileVer
    {
        public int ID { get; set; }
        public int Version { get; set; }
    }

    public partial class ObjectFile
    {
        public string Title { get; set; }
        public string Extension { get; set; }
    }

    public partial class ObjectVersion
    {
        public List<ObjectFile> Files { get; } = new List<ObjectFile>();
    }
}
