// Stand-in for CyviRel.Common.Types: the server's indexing requests, results and indexer settings.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// The host's names and, as aliases, the native bridge's names of the same types: a string
    /// position (incremental) is MThreeEvents, an event id with a string position (metadata
    /// changes) CyviRelEventId, a server-specific position SerialNumber. BinaryTime has no value.
    /// </summary>
    public enum LogicalTimestampType
    {
        Undefined,
        IncrementalLogicalTimestampTag,
        MetadataChangesLogicalTimestampTag,
        ServerSpecific,
        BinaryTime,
        None = Undefined,
        SerialNumber = ServerSpecific,
        MThreeEvents = IncrementalLogicalTimestampTag,
        CyviRelEventId = MetadataChangesLogicalTimestampTag
    }

    [Serializable]
    public class Int64Collection : Collection<long>
    {
        public Int64Collection()
        {
        }

        public Int64Collection(IList<long> values)
            : base(values)
        {
        }
    }

    [Serializable]
    public class LogicalTimestampInteger
    {
        public Int64Collection Values { get; set; } = new Int64Collection();
    }

    [Serializable]
    public class LogicalTimestampString
    {
        public DateTime CreatedAtUtc { get; set; }

        public string Timestamp { get; set; }
    }

    /// <summary>
    /// A position in an indexer's stream of changes. A new instance is Undefined with an empty
    /// string payload.
    /// </summary>
    [Serializable]
    public class LogicalTimestamp
    {
        public LogicalTimestamp()
        {
        }

        /// <summary>
        /// An incremental timestamp carrying the given position.
        /// </summary>
        public LogicalTimestamp(LogicalTimestampString value)
        {
            this.TimestampType = LogicalTimestampType.IncrementalLogicalTimestampTag;
            this.Value.String = value;
        }

        /// <summary>
        /// A deep copy, so changing the copy's payload leaves the original as it was.
        /// </summary>
        public LogicalTimestamp(LogicalTimestamp other)
        {
            this.TimestampType = other.TimestampType;
            var otherString = other.Value?.String;
            this.Value = other.Value == null ? null : new ValueData
            {
                String = otherString == null ? null : new LogicalTimestampString { CreatedAtUtc = otherString.CreatedAtUtc, Timestamp = otherString.Timestamp },
                Integer = other.Value.Integer == null ? null : new LogicalTimestampInteger { Values = new Int64Collection(other.Value.Integer.Values.ToList()) }
            };
        }

        public enum TimestampComparison
        {
            Strict
        }

        public LogicalTimestampType TimestampType { get; set; }

        public ValueData Value { get; set; } = new ValueData();

        /// <summary>
        /// A timestamp that carries no position; the server ignores it.
        /// </summary>
        public static LogicalTimestamp Ignored()
        {
            return new LogicalTimestamp();
        }

        public string GetTimestampAsString()
        {
            return this.Value?.String?.Timestamp;
        }

        /// <summary>
        /// True when this timestamp holds no position of the given type to resume from: it is
        /// Undefined, or of that type with an empty position.
        /// </summary>
        public bool IsBaseline(LogicalTimestampType type)
        {
            return this.TimestampType == LogicalTimestampType.Undefined
                || (this.TimestampType == type && string.IsNullOrEmpty(this.GetTimestampAsString()));
        }

        /// <summary>
        /// Strict comparison: same type, same position and same creation time.
        /// </summary>
        public bool Equals(LogicalTimestamp other, TimestampComparison comparison)
        {
            return other != null && this.TimestampType == other.TimestampType
                && this.GetTimestampAsString() == other.GetTimestampAsString()
                && this.Value?.String?.CreatedAtUtc == other.Value?.String?.CreatedAtUtc;
        }

        [Serializable]
        public class ValueData
        {
            public LogicalTimestampString String { get; set; } = new LogicalTimestampString();

            public LogicalTimestampInteger Integer { get; set; } = new LogicalTimestampInteger();
        }
    }

    public enum IndexedDataType
    {
        Metadata,
        FileDataIndexing,
        Both
    }

    [Serializable]
    public class IndexInfo
    {
        public string ExternalRepository { get; set; }

        public IndexedDataType IndexedDataType { get; set; }
    }

    [Serializable]
    public class IndexingRequestFlags
    {
        public bool AcceptModifications { get; set; }

        public bool AcceptDestructions { get; set; }
    }

    public enum IndexerPartitioningMode
    {
    }

    [Serializable]
    public class IndexerPartitioningRule
    {
        public IndexerPartitioningMode PartitioningMode { get; set; }

        public uint PartitionCount { get; set; }
    }

    [Serializable]
    public class IndexerPartition
    {
        public IndexerPartitioningRule PartitioningRule { get; set; } = new IndexerPartitioningRule();

        public uint PartitionId { get; set; }
    }

    [Serializable]
    public class IndexingRequest
    {
        public IndexingRequest()
        {
        }

        /// <summary>
        /// The same request, continuing from another timestamp.
        /// </summary>
        public IndexingRequest(IndexingRequest request, LogicalTimestamp lastVersion)
        {
            this.ControlFlags = request.ControlFlags;
            this.ExternalRepositoryConnectionId = request.ExternalRepositoryConnectionId;
            this.AuxiliaryIndexerId = request.AuxiliaryIndexerId;
            this.Partition = request.Partition;
            this.LastVersion = lastVersion;
        }

        public IndexingRequestFlags ControlFlags { get; set; } = new IndexingRequestFlags();

        public string ExternalRepositoryConnectionId { get; set; }

        public string AuxiliaryIndexerId { get; set; }

        /// <summary>
        /// Null when the indexer is not partitioned.
        /// </summary>
        public IndexerPartition Partition { get; set; }

        public LogicalTimestamp LastVersion { get; set; } = new LogicalTimestamp();

        /// <summary>
        /// True when both requests ask for the same data from the same position.
        /// </summary>
        public bool Equals(IndexingRequest other, LogicalTimestamp.TimestampComparison comparison)
        {
            return other != null
                && this.ExternalRepositoryConnectionId == other.ExternalRepositoryConnectionId
                && this.AuxiliaryIndexerId == other.AuxiliaryIndexerId
                && this.ControlFlags.AcceptModifications == other.ControlFlags.AcceptModifications
                && this.ControlFlags.AcceptDestructions == other.ControlFlags.AcceptDestructions
                && (this.Partition == null
                    ? other.Partition == null
                    : other.Partition != null && this.Partition.PartitionId == other.Partition.PartitionId
                        && this.Partition.PartitioningRule.PartitionCount == other.Partition.PartitioningRule.PartitionCount)
                && (this.LastVersion == null ? other.LastVersion == null : this.LastVersion.Equals(other.LastVersion, comparison));
        }
    }

    public enum IndexerDataAvailability
    {
        Unavailable,
        OneOrMoreObjectsAvailable
    }

    public enum IndexerEventType
    {
        IncrementalChangesAvailable,
        IncrementalDestructionsAvailable
    }

    [Serializable]
    public class IndexingResults<T>
    {
        public IReadOnlyList<T> Results { get; set; } = new List<T>();

        public LogicalTimestamp LastSeenVersion { get; set; }

        public IndexerDataAvailability DataAvailability { get; set; }
    }

    [Serializable]
    public class IndexingHasMoreResult
    {
        public IndexerDataAvailability DataAvailability { get; set; }

        public uint MoreObjects { get; set; }
    }

    public enum SearchEngine
    {
        MFileDBIndexer,
        Idol,
        ExtremeSearch5,
        ExtremeSearch6,
        ExtremeSearch7
    }

    /// <summary>
    /// The stand-in's engine options carry no settings.
    /// </summary>
    [Serializable]
    public class IdolOptions
    {
    }

    [Serializable]
    public class SearchEngineOptions
    {
        public SearchEngine Engine { get; set; }

        public SpecificOptions EngineSpecificOptions { get; set; } = new SpecificOptions();

        [Serializable]
        public class SpecificOptions
        {
            public IdolOptions Idol { get; set; } = new IdolOptions();
        }
    }

    [Serializable]
    public class IntegerCollection : Collection<int>
    {
        public IntegerCollection()
        {
        }

        public IntegerCollection(IEnumerable<int> values)
            : base(values.ToList())
        {
        }
    }

    [Serializable]
    public class RepositoryIndexerOptions
    {
        public IndexInfo IndexInfo { get; set; }

        public bool IndexAccessControlLists { get; set; }

        public IndexerPartitioningRule PartitioningRule { get; set; }

        public SearchEngineOptions SearchEngineOptions { get; set; }

        public IntegerCollection RelevantObjectTypes { get; set; }
    }

    [Serializable]
    public class RepositoryIndexerOptionsCollection : Collection<RepositoryIndexerOptions>
    {
    }

    [Serializable]
    public class WrappedString
    {
        public string Value { get; set; }
    }

    [Serializable]
    public class WrappedStringCollection : Collection<WrappedString>
    {
        public WrappedStringCollection()
        {
        }

        public WrappedStringCollection(IEnumerable<string> values)
            : base(values.Select(value => new WrappedString { Value = value }).ToList())
        {
        }
    }

    [Serializable]
    public class ExternalView
    {
        public ExternalRepositoryID ExternalViewID { get; set; }
    }

    /// <summary>
    /// A folder of an external repository, as an indexer path.
    /// </summary>
    [Serializable]
    public class Folder
    {
        public ExternalView Info { get; set; } = new ExternalView();

        public void SetExternalRepositoryID(ExternalRepositoryID id)
        {
            this.Info.ExternalViewID = id;
        }
    }

    [Serializable]
    public class FolderCollection : Collection<Folder>
    {
    }

    [Serializable]
    public class FolderDataRequestFlags
    {
        public bool FolderInfoRequested { get; set; }

        public bool LocationRequested { get; set; }
    }

    [Serializable]
    public class AuxObjectIndexerSettings
    {
        public string IndexerId { get; set; }

        public bool IndexDocumentVault { get; set; }

        public FolderCollection ExternalRepositoryPaths { get; set; } = new FolderCollection();

        public FolderCollection ExternalRepositoryPathsToExclude { get; set; } = new FolderCollection();

        public IntegerCollection ObjectTypeFilter { get; set; } = new IntegerCollection();

        public bool IndexObjectsWithNoFiles { get; set; }

        public bool IndexUnmanagedObjects { get; set; }

        public bool IndexManagedObjects { get; set; }

        public bool ReindexAfterObjectsChanged { get; set; }

        public bool ReindexAfterObjectDestroyed { get; set; }

        public bool IndexCheckedOutObjects { get; set; }

        public bool IndexAllVersions { get; set; }

        public bool ReindexFileChangesOnly { get; set; }

        public bool IndexFolderObjects { get; set; }

        public WrappedStringCollection RequiredFileExtensions { get; set; } = new WrappedStringCollection();

        public WrappedStringCollection IgnoredFileExtensions { get; set; } = new WrappedStringCollection();

        public uint QuickReindexIntervalInHours { get; set; }

        public uint FullReindexIntervalInHours { get; set; }
    }

    [Serializable]
    public class AuxObjectIndexerSettingsCollection : Collection<AuxObjectIndexerSettings>
    {
    }

    [Serializable]
    public class ObjIDInfoForMIX
    {
        public ObjID ObjID { get; set; }

        public bool Destroyed { get; set; }

        public ObjVerVersion LatestCheckedInVersion { get; set; }

        public LogicalTimestamp VersionForMIX { get; set; }

        public ItemFlags ObjectFlags { get; set; }

        public DateTime LastModifiedForIndexing { get; set; }
    }

    [Serializable]
    public class ObjVerInfoForMIX
    {
        public AccessControlList Acl { get; set; }

        public ExtIdStatus ExtIdStatus { get; set; }

        public string ExtId { get; set; }

        public ObjectFileCollection Files { get; set; }

        public ObjVer ObjVer { get; set; }

        public ObjID OriginalObjID { get; set; }
    }

    [Serializable]
    public class ObjVerDataForMIX
    {
        public ObjVerInfoForMIX ObjVerInfoForMIX { get; set; }

        public ObjectVersionEx ObjectData { get; set; }

        public PropertyValueCollection PropertyValues { get; set; }

        public PropertyValue VersionCommnentHistory { get; set; }
    }

    [Serializable]
    public class ObjectIndexMetadata
    {
        public DateTime LastModifiedForIndexing { get; set; }

        public LogicalTimestamp VersionForIX { get; set; }
    }

    [Serializable]
    public class ObjectDataForIX
    {
        public ObjID PrimaryId { get; set; }

        public bool Destroyed { get; set; }

        public ObjectVersionExWithProperties ObjectData { get; set; } = new ObjectVersionExWithProperties();

        public PropertyValue VersionCommentHistory { get; set; } = new PropertyValue();

        public FileIdCollection UpdatedFiles { get; set; }

        public ObjIDCollection ObjIdAliases { get; set; } = new ObjIDCollection();

        public ObjectIndexMetadata IndexMetadata { get; set; }
    }
}
