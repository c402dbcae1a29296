// Stand-in for CyviRel.Extensibility.ObjectIndexer: object indexers that vault applications offer.
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRelAPI;

namespace CyviRel.Extensibility.ObjectIndexer
{
    public interface IObjectIndexerService : IService
    {
        IEnumerable<IObjectIndexer> ObjectIndexers { get; }
    }

    public interface IObjectIndexer
    {
        /// <summary>
        /// Unique within the application.
        /// </summary>
        string Id { get; }

        IndexerConfiguration Configuration { get; }

        void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectVersionWithProperties);

        void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds);
    }

    /// <summary>
    /// Which objects an indexer wants, and how often they are indexed again.
    /// </summary>
    [Serializable]
    public class IndexerConfiguration
    {
        public bool IndexDocumentVault { get; set; }

        public List<FolderInExternalRepository> ExternalRepositoryFolders { get; set; } = new List<FolderInExternalRepository>();

        public List<FolderInExternalRepository> ExternalRepositoryFoldersToExclude { get; set; } = new List<FolderInExternalRepository>();

        public List<int> ObjectTypeFilter { get; set; } = new List<int>();

        public bool IndexObjectsWithNoFiles { get; set; }

        public bool IndexUnmanagedObjects { get; set; }

        public bool IndexManagedObjects { get; set; }

        public bool ReindexAfterObjectDestroyed { get; set; }

        public bool IndexAllVersions { get; set; }

        public List<string> RequiredFileExtensions { get; set; } = new List<string>();

        public List<string> IgnoredFileExtensions { get; set; } = new List<string>();

        public uint QuickReindexIntervalInHours { get; set; }

        public uint FullReindexIntervalInHours { get; set; }
    }
}
