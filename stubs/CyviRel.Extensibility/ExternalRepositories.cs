// Stand-in for CyviRel.Extensibility.ExternalRepositories: the connector SDK (services, connections, sessions, declarations).
using System;
using System.Collections.Generic;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// A service that offers connections to external repositories.
    /// </summary>
    public interface IRepositoryConnectorService : IService
    {
        IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool includeDisabled);

        IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId);
    }

    public interface IRepositoryConnection
    {
        /// <summary>
        /// False for a connection that is declared but disabled.
        /// </summary>
        bool CanOpenSessions { get; }

        RepositoryConnectorDeclaration Declaration { get; }

        IRepositorySession Open(UserConfiguration userConfiguration);

        ConnectionInfo GetConnectionInfo();
    }

    /// <summary>
    /// One user's session with a repository.
    /// </summary>
    public partial interface IRepositorySession
    {
        UserData GetCurrentUserData(UserDataRequest request);

        /// <summary>
        /// One response per requested identity, in order.
        /// </summary>
        IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> identities, ObjectVersionDataRequest request);

        IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> identities, FolderDataRequest request);

        FolderContents GetFolderContents(FolderIdentity folder, FolderContentsRequest request, ObjectVersionDataRequest objectRequest, FolderDataRequest folderRequest);
    }

    /// <summary>
    /// Marks a session that can list the repository's users and groups.
    /// </summary>
    public interface IUserDataSource
    {
    }

    /// <summary>
    /// A connection that crawls its repository itself instead of letting the host walk the folders.
    /// </summary>
    public interface ICustomCrawling
    {
        bool IsCrawlingAllowed(string connectionId);

        IDeltaCrawler CreateDeltaCrawler(UserConfiguration userConfiguration);

        IFullCrawler CreateFullCrawler(UserConfiguration userConfiguration);
    }

    /// <summary>
    /// A crawler of the changes since its position, used once the full crawl is done.
    /// </summary>
    public interface IDeltaCrawler : IFullCrawler
    {
    }

    /// <summary>
    /// A crawler of all objects of a repository, batch by batch, from a position it saves as a string.
    /// </summary>
    public interface IFullCrawler : IDisposable
    {
        bool HasMoreObjects { get; }

        CrawlerBatch GetNextBatch(int preferredBatchSize);

        string GetCurrentPosition();

        /// <returns>False if the crawler cannot continue from the position.</returns>
        bool MoveToPosition(string position);

        void MoveToFirstPosition();
    }

    [Serializable]
    public class CrawlerBatch
    {
        public List<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();

        public List<ObjectVersionIdentity> RemovedObjects { get; set; } = new List<ObjectVersionIdentity>();
    }

    /// <summary>
    /// What a connection gets for opening a session for a user.
    /// </summary>
    [Serializable]
    public class UserConfiguration
    {
        public AuthenticationData AuthenticationData { get; set; }

        public IAuthenticationDataStore AuthenticationDataStore { get; set; }
    }

    [Serializable]
    public class ConnectionInfo
    {
        public string RootFolderId { get; set; }
    }

    public enum ConnectionState
    {
        Undefined,
        Enabled,
        Disabled,
        NonResponsive,
        ConnectorFailedToLoad
    }

    [Serializable]
    public class ConnectionStatus
    {
        private ConnectionStatus(string connectionId, ConnectionState state, string reason)
        {
            this.ConnectionId = connectionId;
            this.State = state;
            this.Reason = reason;
        }

        public string ConnectionId { get; }

        public ConnectionState State { get; }

        /// <summary>
        /// Why the connection is disabled; null when no reason is known.
        /// </summary>
        public string Reason { get; }

        public static ConnectionStatus CreateEnabled(string connectionId)
        {
            return new ConnectionStatus(connectionId, ConnectionState.Enabled, null);
        }

        public static ConnectionStatus CreateDisabled(string connectionId, ConnectionState state)
        {
            return new ConnectionStatus(connectionId, state, null);
        }

        public static ConnectionStatus CreateDisabledWithReason(string connectionId, ConnectionState state, string reason)
        {
            return new ConnectionStatus(connectionId, state, reason);
        }
    }

    public enum ExtensionAuthenticationMode
    {
        Integrated
    }

    public enum LoginGroupAssociation
    {
        None,
        SelectedGroups
    }

    public enum AuthenticationReason
    {
        AnonymousView,
        Owner,
        Vault,
        Configured
    }

    /// <summary>
    /// How a connector describes one connection.
    /// </summary>
    [Serializable]
    public class RepositoryConnectorDeclaration
    {
        public string DisplayName { get; set; }

        public ExtensionAuthenticationMode AuthenticationMode { get; set; }

        public AssociationOptions AssociationOptions { get; set; } = new AssociationOptions();

        public SearchIndexOptions SearchIndexOptions { get; set; } = new SearchIndexOptions();

        public DebugOptionsDeclaration DebugOptions { get; set; } = new DebugOptionsDeclaration();

        public ResponsivenessCheckOptions ResponsivenessCheck { get; set; } = new ResponsivenessCheckOptions();

        /// <summary>
        /// The repository's object types, each with the vault object type it is mapped onto.
        /// </summary>
        public List<ObjectTypeDeclaration> ObjectTypes { get; set; } = new List<ObjectTypeDeclaration>();

        /// <summary>
        /// The repository's properties, each with the vault property definition it is mapped onto.
        /// </summary>
        public List<PropertyDeclaration> Properties { get; set; } = new List<PropertyDeclaration>();
    }

    [Serializable]
    public class ObjectTypeDeclaration
    {
        public string Name { get; set; }

        public int ObjectTypeId { get; set; }
    }

    [Serializable]
    public class PropertyDeclaration
    {
        public string Name { get; set; }

        public int PropertyDefId { get; set; }
    }

    /// <summary>
    /// Whether and how often the host pings the connection, and how long an answer may take.
    /// </summary>
    [Serializable]
    public class ResponsivenessCheckOptions
    {
        public bool Enabled { get; set; }

        public int PeriodInSeconds { get; set; }

        public int TimeoutInSeconds { get; set; }

        public bool ReportErrors { get; set; }
    }

    /// <summary>
    /// How repository users and groups are associated with vault users.
    /// </summary>
    [Serializable]
    public class AssociationOptions
    {
        public List<AssociationMethod> AssociationMethods { get; set; } = new List<AssociationMethod>();

        public bool LoginUserAssociation { get; set; }

        public bool GroupReplication { get; set; }

        public LoginGroupAssociation LoginGroupAssociation { get; set; }
    }

    [Serializable]
    public class AssociationMethod
    {
        public bool Enabled { get; set; }
    }

    [Serializable]
    public class DebugOptionsDeclaration
    {
        /// <summary>
        /// Reads the folder crawler's periods as minutes instead of hours.
        /// </summary>
        public bool FastFolderCrawlerRefresh { get; set; }
    }

    [Serializable]
    public class FolderCrawlerOptions
    {
        public int RefreshPeriodInHours { get; set; }

        public int NewObjectCheckPeriodInHours { get; set; }

        public bool IndexObjectDataAssociatedWithFolders { get; set; }
    }

    [Serializable]
    public class IndexingOptions
    {
        public bool Enabled { get; set; }

        public FolderCrawlerOptions FolderCrawlerOptions { get; set; } = new FolderCrawlerOptions();

        public bool NotifyServerAboutChangesDuringIndexing { get; set; }
    }

    [Serializable]
    public class CombinedIndexingOptions : IndexingOptions
    {
        public ParallelIndexingOptions ParallelIndexing { get; set; } = new ParallelIndexingOptions();
    }

    [Serializable]
    public class ParallelIndexingOptions
    {
        /// <summary>
        /// The number of partitions indexed in parallel; 0 and 1 both mean one.
        /// </summary>
        public uint ParallelIndexers { get; set; }
    }

    [Serializable]
    public class SearchEngineOptionsDeclaration
    {
        public SearchEngineOptions ToSearchEngineOptions(string externalRepository)
        {
            return new SearchEngineOptions();
        }
    }

    public enum ErrorReportingLevel
    {
        LoggingLevelAllErrorsWarnings,
        Detailed,
        ErrorsMustContextBeLost
    }

    /// <summary>
    /// Which indexes the server keeps of a connection's repository. The defaults match what the
    /// host assumes without options: no error limit, react to changes, report all errors.
    /// </summary>
    [Serializable]
    public class SearchIndexOptions
    {
        public IndexingOptions MetadataIndexingOptions { get; set; } = new IndexingOptions();

        public IndexingOptions FiledataIndexingOptions { get; set; } = new IndexingOptions();

        public CombinedIndexingOptions CombinedIndexingOptions { get; set; } = new CombinedIndexingOptions();

        public ErrorReportingLevel ErrorReportingLevel { get; set; }

        /// <summary>
        /// -1 for no limit.
        /// </summary>
        public int ErrorLimitInOneBatch { get; set; } = -1;

        public bool IndexAccessControlLists { get; set; }

        public bool ReactToChangesInObjects { get; set; } = true;

        public SearchEngineOptionsDeclaration SearchEngineOptions { get; set; } = new SearchEngineOptionsDeclaration();

        public bool IsMetadataIndexingEnabled()
        {
            return this.MetadataIndexingOptions?.Enabled == true;
        }

        public bool IsFileDataIndexingEnabled()
        {
            return this.FiledataIndexingOptions?.Enabled == true;
        }

        public bool IsCombinedIndexingEnabled()
        {
            return this.CombinedIndexingOptions?.Enabled == true;
        }

        public bool HasEnabledIndex()
        {
            return this.IsMetadataIndexingEnabled() || this.IsFileDataIndexingEnabled() || this.IsCombinedIndexingEnabled();
        }

        /// <summary>
        /// One partition, or as many as combined indexing runs in parallel.
        /// </summary>
        public IndexerPartitioningRule GetPartitioningRule()
        {
            uint parallelIndexers = this.IsCombinedIndexingEnabled() ? this.CombinedIndexingOptions.ParallelIndexing?.ParallelIndexers ?? 1 : 1;
            return new IndexerPartitioningRule { PartitionCount = Math.Max(1, parallelIndexers) };
        }
    }

    /// <summary>
    /// A folder of a connection's repository, e.g. one an object indexer covers.
    /// </summary>
    [Serializable]
    public class FolderInExternalRepository
    {
        public Identity ExternalRepositoryId { get; set; }

        public FolderIdentity FolderId { get; set; }
    }
}
