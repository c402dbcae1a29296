// Stand-in for CyviRel.Common.Types: the server's object, version and file identifiers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types
{
    [Serializable]
    public class ExternalRepositoryID
    {
        public ExternalRepositoryID()
        {
        }

        public ExternalRepositoryID(string repositoryConnectionId, string repositoryItemId)
        {
            this.RepositoryConnectionId = repositoryConnectionId;
            this.RepositoryItemId = repositoryItemId;
        }

        public string RepositoryConnectionId { get; set; }

        public string RepositoryItemId { get; set; }
    }

    [Serializable]
    public class ItemID : ExternalRepositoryID
    {
        public int ID { get; set; }
    }

    /// <summary>
    /// An object's id: type, internal id and, for external objects, repository and item id.
    /// Equal by value; <see cref="EqualityComparer"/> compares only these parts, so an ObjVer and
    /// an ObjID of the same object match through it.
    /// </summary>
    [Serializable]
    public class ObjID : ItemID
    {
        public static readonly IEqualityComparer<ObjID> EqualityComparer = new ObjIDComparer();

        public int Type { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ObjID other && this.GetType() == other.GetType() && EqualityComparer.Equals(this, other);
        }

        public override int GetHashCode()
        {
            return EqualityComparer.GetHashCode(this);
        }

        [Serializable]
        private sealed class ObjIDComparer : IEqualityComparer<ObjID>
        {
            public bool Equals(ObjID x, ObjID y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                return x != null && y != null && x.Type == y.Type && x.ID == y.ID
                    && x.RepositoryConnectionId == y.RepositoryConnectionId && x.RepositoryItemId == y.RepositoryItemId;
            }

            public int GetHashCode(ObjID obj)
            {
                return unchecked(((obj.Type * 397) ^ obj.ID) * 397 ^ (obj.RepositoryItemId?.GetHashCode() ?? 0));
            }
        }
    }

    public enum ObjVerVersionType
    {
        Specific,
        Latest
    }

    [Serializable]
    public class ObjVerVersion
    {
        public int Version { get; set; }

        public string RepositoryObjectVersionId { get; set; }

        public long SortKey { get; set; }

        public ObjVerVersionType VersionSpecifier { get; set; }

        public static ObjVerVersion Latest()
        {
            return new ObjVerVersion { VersionSpecifier = ObjVerVersionType.Latest };
        }

        public override bool Equals(object obj)
        {
            return obj is ObjVerVersion other && this.Version == other.Version && this.SortKey == other.SortKey
                && this.VersionSpecifier == other.VersionSpecifier && this.RepositoryObjectVersionId == other.RepositoryObjectVersionId;
        }

        public override int GetHashCode()
        {
            return unchecked((this.Version * 397) ^ this.SortKey.GetHashCode() ^ (int)this.VersionSpecifier);
        }
    }

    /// <summary>
    /// An object version: the object's id plus the version. Equal by value.
    /// </summary>
    [Serializable]
    public class ObjVer : ObjID
    {
        public ObjVer()
        {
        }

        public ObjVer(ObjID objID, ObjVerVersion version)
        {
            this.Type = objID.Type;
            this.ID = objID.ID;
            this.RepositoryConnectionId = objID.RepositoryConnectionId;
            this.RepositoryItemId = objID.RepositoryItemId;
            this.Version = version;
        }

        public ObjVerVersion Version { get; set; } = new ObjVerVersion();

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && Equals(this.Version, ((ObjVer)obj).Version);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class ObjVerCollection : Collection<ObjVer>
    {
        public ObjVerCollection()
        {
        }

        public ObjVerCollection(IList<ObjVer> objVers)
            : base(objVers)
        {
        }
    }

    [Serializable]
    public class ObjIDCollection : Collection<ObjID>
    {
    }

    [Serializable]
    public class ItemFlags
    {
        public bool IsStub { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsAccessedByValid { get; set; }

        public bool HasSharedFiles { get; set; }

        public bool IsConflict { get; set; }

        public bool IsNormal { get; set; }

        public bool IsView { get; set; }

        public bool HasExternalData { get; set; }
    }

    [Serializable]
    public class ExtIdInfo
    {
        public ExtIdStatus ExtIDStatus { get; set; }

        public string ExtId { get; set; }
    }

    [Serializable]
    public class ItemInfo
    {
        public ObjID ObjID { get; set; } = new ObjID();

        public string Name { get; set; }

        public ExtIdInfo ExtIdInfo { get; set; } = new ExtIdInfo();

        public Guid Guid { get; set; }

        public ItemFlags ItemFlags { get; set; } = new ItemFlags();

        public string IconID { get; set; }

        public ObjID OriginalObjID { get; set; }
    }

    public enum FileIdType
    {
    }

    [Serializable]
    public class FileId
    {
        public FileIdType FileIdType { get; set; }

        public int File { get; set; }

        public string RepositoryFileId { get; set; }
    }

    [Serializable]
    public class FileIdCollection : Collection<FileId>
    {
        public FileIdCollection(IList<FileId> fileIds)
            : base(fileIds)
        {
        }
    }

    public enum FileVerType
    {
    }

    [Serializable]
    public class FileVer
    {
        public FileId FileId { get; set; } = new FileId();

        public FileVerType FileVerType { get; set; }

        public int FileVersion { get; set; }

        public string RepositoryFileVersionId { get; set; }

        public long VersionSortKey { get; set; }
    }

    [Serializable]
    public class ObjectFile
    {
        public FileVer FileVersion { get; set; } = new FileVer();

        public string Title { get; set; }

        public string Extension { get; set; }

        public long LogicalSize { get; set; }

        public DateTime LastModifiedUtc { get; set; }
    }

    [Serializable]
    public class ObjectFileCollection : Collection<ObjectFile>
    {
    }

    [Serializable]
    public class ObjFileVer
    {
        public ObjID ObjId { get; set; } = new ObjID();

        public FileVer FileVer { get; set; } = new FileVer();
    }

    [Serializable]
    public class AccessControlList : Collection<Acl.AccessControlEntry>
    {
    }

    [Serializable]
    public class ObjectVersionFlags
    {
        public bool IsCompleted { get; set; }

        public bool HasRelatedObjects { get; set; }

        public bool IsCompletedByRejecting { get; set; }
    }

    /// <summary>
    /// An object version as the server stores it; the object's id and version are those of ObjVer.
    /// </summary>
    [Serializable]
    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; } = new ObjVer();

        public ObjID ObjID => this.ObjVer;

        public ObjVerVersion Version => this.ObjVer.Version;

        public ExternalRepositoryID ExternalRepositoryID => this.ObjVer;

        public string Title { get; set; }

        public ObjectVersionFlags ObjectVersionFlags { get; set; } = new ObjectVersionFlags();

        public ObjectFileCollection Files { get; set; } = new ObjectFileCollection();
    }

    [Serializable]
    public class ObjectVersionEx : ObjectVersion
    {
        public ItemInfo ObjectLevelInfo { get; set; } = new ItemInfo();
    }

    [Serializable]
    public class SearchResultsItem : ObjectVersionEx
    {
        public int Score { get; set; }
    }

    [Serializable]
    public class ObjectVersionExWithProperties : ObjectVersionEx
    {
        public ObjectVersionExWithProperties()
        {
        }

        public ObjectVersionExWithProperties(ObjectVersionEx objectVersion, PropertyValueCollection propertyValues, AccessControlList acl)
        {
            this.ObjVer = objectVersion.ObjVer;
            this.Title = objectVersion.Title;
            this.ObjectVersionFlags = objectVersion.ObjectVersionFlags;
            this.Files = objectVersion.Files;
            this.ObjectLevelInfo = objectVersion.ObjectLevelInfo;
            this.PropertyValues = propertyValues;
            this.Acl = acl;
        }

        public PropertyValueCollection PropertyValues { get; set; }

        public AccessControlList Acl { get; set; }
    }

    /// <summary>
    /// One file of an object version for file data indexing.
    /// </summary>
    [Serializable]
    public class FileInfoForFIX
    {
        public ObjFileVer ObjFileVersion { get; set; } = new ObjFileVer();

        public ObjectVersionEx ObjectData { get; set; }

        public LogicalTimestamp LogicalVersion { get; set; }

        public bool Destroyed { get; set; }

        public DateTime LastModifiedForIndexing { get; set; }

        public FileIdCollection AllFileIds { get; set; }
    }

    [Serializable]
    public class ExtObjectInfo
    {
        public bool ObjectVisible { get; set; }

        public ItemInfo ObjectLevelInfo { get; set; } = new ItemInfo();

        public bool LatestVisible { get; set; }

        /// <summary>
        /// Null when the latest version is not visible.
        /// </summary>
        public ObjectVersionExWithProperties LatestObjectVersionInfo { get; set; }

        public ObjVer OriginalObjVer { get; set; } = new ObjVer();
    }

    [Serializable]
    public class VersionVisibilityCheckResult
    {
        public ObjVer ObjVer { get; set; } = new ObjVer();

        public bool VersionVisible { get; set; }

        /// <summary>
        /// Null when no version is visible.
        /// </summary>
        public ObjVer LatestVisibleVersion { get; set; }
    }

    [Serializable]
    public class ObjectCapabilityFlags
    {
        public bool CanHaveHistory { get; set; }

        public bool CanHaveRelationships { get; set; }

        public bool EditableOldVersionDetails { get; set; }

        public bool CanBeDeleted { get; set; }

        public bool CanBeDestroyed { get; set; }

        public bool CanBeUndeleted { get; set; }

        public bool CanBeRenamed { get; set; }

        public bool EditableMetadata { get; set; }

        public bool EditableAssignments { get; set; }

        public bool EditableWorkflows { get; set; }

        public bool EditableFiles { get; set; }

        public bool EditableVersionComments { get; set; }

        public bool SingleFileMultiFileConversion { get; set; }

        public bool AddAndRemoveFiles { get; set; }
    }

    [Serializable]
    public class ObjectDataRequestFlags
    {
        public bool ObjectInfoRequested { get; set; }

        public bool PropertyValuesRequested { get; set; }

        public bool AclRequested { get; set; }
    }

    [Serializable]
    public class ObjectTypeFlags
    {
        public bool CanHaveFiles { get; set; }

        public bool AllowAdding { get; set; }

        public bool IsExternal { get; set; }

        public bool ShowCreationCommandInTaskPane { get; set; }

        public bool ExternalConnectionDisabled { get; set; }

        public bool IsTranslatable { get; set; }

        public bool SeparatePropertyStorage { get; set; }

        public bool DisallowAsGroupingLevel { get; set; }
    }

    [Serializable]
    public class ObjectTypeBasic
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public ObjectTypeFlags ObjectTypeFlags { get; set; } = new ObjectTypeFlags();

        public string ValueListName { get; set; }

        public bool RealObjectType { get; set; }

        public bool Hierarchical { get; set; }

        public bool HasOwner { get; set; }

        public int Owner { get; set; }

        public int OwnerPropertyDef { get; set; }

        public int DefaultPropertyDef { get; set; }

        public AccessControlList AccessControlList { get; set; } = new AccessControlList();

        public AccessControlList AccessControlListForNewObjects { get; set; }

        public Guid Guid { get; set; }
    }

    [Serializable]
    public class Class
    {
        public int DefaultWorkflow { get; set; }

        public int ObjectType { get; set; }

        public int NamePropertyDef { get; set; }

        public bool ForceWorkflow { get; set; }
    }

    public enum ExtIdStatus
    {
        Global
    }

    public enum VersionVisibilityCheckContext
    {
        PotentiallyRemovedObjectsFromIndexing
    }
}
