using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using CrossDomain = ApplicationHosting.CrossDomain;

    class ContentIndexerCollection : IDisposable
    {
        private class IndexerKey : IEquatable<IndexerKey>
        {
            ///<summary>
            /// Creates an <see cref="IndexerKey"/> from a <see cref="IndexingRequest"/>.
            ///</summary>
            public static IndexerKey FromIndexingRequest(IndexingRequest indexingRequest)
            {
                return new IndexerKey(indexingRequest.ExternalRepositoryConnectionId,
                    indexingRequest.Partition != null ? new IndexerPartition(indexingRequest.Partition) : IndexerPartition.Single,
                    indexingRequest.AuxiliaryIndexerId);
            }

            ///<summary>
            /// Creates an <see cref="IndexerKey"/> for the built-in search indexer.
            ///</summary>
            public static IndexerKey CreateForSearchIndexer(string connectionId, IndexerPartition partition)
            {
                if (partition == null)
                    throw new ArgumentNullException(nameof(partition));

                return new IndexerKey(connectionId, partition, null);
            }

            ///<summary>
            /// Creates an <see cref="IndexerKey"/> for an auxiliary indexer (one defined in connection settings).
            ///</summary>
            public static IndexerKey CreateForAuxiliaryIndexer(string connectionId, string auxiliaryId)
            {
                return new IndexerKey(connectionId, IndexerPartition.Single, auxiliaryId);
            }

            public string ExternalRepositoryId { get; }
            public IndexerPartition Partition { get;  }
            public string AuxiliaryIndexerId { get; } = "";
            public bool IsBuiltInSearchIndexer => string.IsNullOrEmpty(AuxiliaryIndexerId);
            public bool IsAuxiliaryIndexer => !string.IsNullOrEmpty(AuxiliaryIndexerId);

            private IndexerKey(string externalRepositoryId, IndexerPartition partition, string auxiliaryIndexerId)
            {
                externalRepositoryId ??= "";
                auxiliaryIndexerId ??= "";

                ExternalRepositoryId = externalRepositoryId;
                Partition = partition;
                AuxiliaryIndexerId = auxiliaryIndexerId;
            }

            public override int GetHashCode()
            {
                return unchecked(((17 * 23 + ExternalRepositoryId.GetHashCode()) * 23 + Partition?.GetHashCode() ?? 0) * 23 + AuxiliaryIndexerId?.GetHashCode() ?? 0);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                return obj is IndexerKey objKey && Equals(objKey);
            }

            public bool Equals(IndexerKey other)
            {
                if (!ExternalRepositoryId.Equals(other.ExternalRepositoryId, StringComparison.InvariantCulture))
                    return false;

                bool thisHasPartion = Partition != null;
                bool otherHasPartion = other.Partition != null;
                if (thisHasPartion != otherHasPartion)
                    return false;

                if (thisHasPartion && !Partition.Equals(other.Partition))
                    return false;

                if (!AuxiliaryIndexerId.Equals(other.AuxiliaryIndexerId, StringComparison.InvariantCulture))
                    return false;

                return true;
            }
        }

        private class IndexerHandle<T>
            where T : class
        {
            /// <summary>
            /// Lock to control (exclusive) access to indexer functionality while removing its RefCount and setting the Indexer to null.
            /// </summary>
            private object Lock { get; }

            /// <summary>
            /// Reference count for indexer usage. This keeps track of how many users the indexer has and lets us know when it's possible
            /// to remove it.
            /// </summary>
            private int RefCount { get; set; }

            public T Indexer { get; private set; }

            public IndexerHandle(T indexer)
            {
                if (indexer == null)
                    throw new ArgumentException(nameof(indexer));

                Lock = new object();
                RefCount = 0;
                Indexer = indexer;
            }

            public void AddRef()
            {
                lock (Lock)
                {
                    RefCount++;
                }
            }

            public void RemoveRefAndPulse()
            {
                lock (Lock)
                {
                    RefCount--;
                    if (RefCount == 0)
                    {
                        Monitor.PulseAll(Lock);
                    }
                }
            }

            /// <summary>
            /// Detaches the indexer object from the <see cref="IndexerHandle{T}"/>, thus preventing any more
            /// users to be assigned for it. The caller is granted ownership of disposing the indexer.
            /// </summary>
            public T Detach()
            {
                T retVal = default;

                lock (Lock)
                {
                    while (RefCount != 0)
                    {
                        Monitor.Wait(Lock);
                    }

                    retVal = Indexer;
                    Indexer = default;
                }

                return retVal;
            }
        }

        private readonly RepositoryConnectorHost host;

        private ConcurrentDictionary<IndexerKey, IndexerHandle<MetadataIndexer>> MetadataIndexers { get; set; }
        private ConcurrentDictionary<IndexerKey, IndexerHandle<FileDataIndexer>> FileDataIndexers { get; set; }
        private ConcurrentDictionary<IndexerKey, IndexerHandle<CombinedIndexer>> CombinedIndexers { get; set; }

        private List<AuxObjectIndexerSettings> AuxiliaryMetadataIndexerSettings { get; set; } = new List<AuxObjectIndexerSettings>();

        /// <summary>
        /// Used in local lock when iterating over collections (because concurrent dictionaries don't support a thread-safe enumerator)
        /// </summary>
        private object collectionsEnumerationLock = new object();

        public ContentIndexerCollection(RepositoryConnectorHost host, IServerVaultDataAccess serverAccess)
        {
            this.host = host;
            this.MetadataIndexers = new ConcurrentDictionary<IndexerKey, IndexerHandle<MetadataIndexer>>();
            this.FileDataIndexers = new ConcurrentDictionary<IndexerKey, IndexerHandle<FileDataIndexer>>();
            this.CombinedIndexers = new ConcurrentDictionary<IndexerKey, IndexerHandle<CombinedIndexer>>();
        }

        public void SetAuxiliaryIndexersForMetadataIx(List<AuxObjectIndexerSettings> indexerSettings)
        {
            if (!indexerSettings.Any() && !AuxiliaryMetadataIndexerSettings.Any())
            {
                return;
            }

            // These ext repo connection might need be refresh.
            var connectionsToRefresh = new HashSet<string>();

            foreach (var external in AuxiliaryMetadataIndexerSettings.SelectMany(p => p.ExternalRepositoryPaths))
            {
                connectionsToRefresh.Add(external.Info.ExternalViewID.RepositoryConnectionId);
            }

            AuxiliaryMetadataIndexerSettings = indexerSettings;

            foreach (var external in AuxiliaryMetadataIndexerSettings.SelectMany(p => p.ExternalRepositoryPaths))
            {
                connectionsToRefresh.Add(external.Info.ExternalViewID.RepositoryConnectionId);
            }

            foreach (var connectionId in connectionsToRefresh)
            {
                StoredConnection connection = this.host.GetConnection(connectionId, throwIfNotFound: false);
                if (connection != null)
                {
                    CreateOrUpdateIndexersForConnection(connectionId, connection.ConnectionHandle, connection.ApplicationContext);
                }
                else
                {
                    this.host.ApplicationHost.ErrorReporter.ReportWarning(
                        this.host.GetConnectionFullNameAndId(connectionId),
                        $"Auxiliary indexer was unable to locate a repository with id {connectionId}. " +
                        "The connection may be removed, disabled, misconfigured or the connection id is wrong.");
                }
            }
        }

        ///<summary>
        /// Gets the data for GetConfiguredSearchIndexes.
        ///</summary>
        public RepositoryIndexerOptionsCollection GetConfiguredSearchIndexes()
        {
            RepositoryIndexerOptionsCollection returnVal = new RepositoryIndexerOptionsCollection();

            lock (collectionsEnumerationLock)
            {
                foreach (var metadataIndex in this.MetadataIndexers.Where(index => index.Key.Partition.PartitionId == 0U))
                {
                    if (metadataIndex.Key.IsBuiltInSearchIndexer)
                    {
                        if (metadataIndex.Value.Indexer.RepositoryIndexerOptionsCbn == null)
                            throw new ApplicationException("RepositoryIndexerOptions missing");
                        returnVal.Add(metadataIndex.Value.Indexer.RepositoryIndexerOptionsCbn);
                    }
                }
                foreach (var fileDataIndex in this.FileDataIndexers.Where(index => index.Key.Partition.PartitionId == 0U))
                {
                    if (fileDataIndex.Key.IsBuiltInSearchIndexer)
                    {
                        if (fileDataIndex.Value.Indexer.RepositoryIndexerOptionsCbn == null)
                            throw new ApplicationException("RepositoryIndexerOptions missing");
                        returnVal.Add(fileDataIndex.Value.Indexer.RepositoryIndexerOptionsCbn);
                    }
                }
                foreach (var combinedIndex in this.CombinedIndexers.Where(index => index.Key.Partition.PartitionId == 0U))
                {
                    if (combinedIndex.Key.IsBuiltInSearchIndexer)
                    {
                        if (combinedIndex.Value.Indexer.RepositoryIndexerOptionsCbn == null)
                            throw new ApplicationException("RepositoryIndexerOptions missing");
                        returnVal.Add(combinedIndex.Value.Indexer.RepositoryIndexerOptionsCbn);
                    }
                }

            }
            return returnVal;
        }


        public uint HasMoreObjectsForFiledataIx(IndexingRequest indexingRequest, uint threshold)
        {
            uint returnVal = 0;

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<FileDataIndexer> fileDataIndexerHandle = null;
            if (this.FileDataIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out fileDataIndexerHandle))
            {
                try
                {
                    fileDataIndexerHandle.AddRef();

                    // Query the indexer
                    if (fileDataIndexerHandle.Indexer != null)
                    {
                        returnVal = fileDataIndexerHandle.Indexer.HasMoreObjects(indexingRequest, threshold);
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    fileDataIndexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                string indexerName = indexingRequest.AuxiliaryIndexerId;
                if (string.IsNullOrEmpty(indexerName))
                    indexerName = "(search indexer)";
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    $"File data indexer \"{indexerName}\" was " +
                    "unavailable for this repository.");
            }

            return returnVal;
        }


        public IndexingResults<FileDataIndexingResult> GetNextFilesForFiledataIx(IndexingRequest indexingRequest, uint count, bool includeFullSetOfFileIds)
        {
            LogicalTimestamp lastSeenRepositoryVersion = indexingRequest.LastVersion;
            var results = new IndexingResults<FileDataIndexingResult>()
            {
                LastSeenVersion = lastSeenRepositoryVersion
            };

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<FileDataIndexer> fileDataIndexerHandle = null;
            if (this.FileDataIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out fileDataIndexerHandle))
            {
                try
                {
                    fileDataIndexerHandle.AddRef();

                    // Query the indexer
                    if (fileDataIndexerHandle.Indexer != null)
                    {
                        // Create parameters & results wrapper objects to improve API flexiblity.
                        FileDataIndexingParameters parameters = new FileDataIndexingParameters()
                        {
                            RequestedObjects = count,
                            ControlFlags = indexingRequest.ControlFlags,
                            IncludeAllFileIds = includeFullSetOfFileIds
                        };

                        results = fileDataIndexerHandle.Indexer.GetNextBatch(indexingRequest, parameters);
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    fileDataIndexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                string indexerName = indexingRequest.AuxiliaryIndexerId;
                if (string.IsNullOrEmpty(indexerName))
                    indexerName = "(search indexer)";
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    $"File data indexer \"{indexerName}\" was " +
                    "unavailable for this repository.");

            }

            return results;
        }



        public uint HasMoreObjectsForMetadataIx(IndexingRequest indexingRequest, ObjID lastObjectIdForMix, uint threshold)
        {
            uint returnVal = 0;

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<MetadataIndexer> metadataIndexerHandle = null;
            if (this.MetadataIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out metadataIndexerHandle))
            {
                try
                {
                    metadataIndexerHandle.AddRef();

                    // Query the indexer
                    if (metadataIndexerHandle.Indexer != null)
                    {
                        returnVal = metadataIndexerHandle.Indexer.HasMoreObjects(indexingRequest, threshold);
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    metadataIndexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                string indexerName = indexingRequest.AuxiliaryIndexerId;
                if (string.IsNullOrEmpty(indexerName))
                    indexerName = "(search indexer)";
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    $"Metadata indexer \"{indexerName}\" was unavailable " +
                    "for this repository.");
            }

            return returnVal;
        }



        public IndexingResults<MetadataIndexingResult> GetNextObjectsForMetadataIx(IndexingRequest indexingRequest, uint count, ObjID lastObjectIdForMetadataIndexing)
        {
            LogicalTimestamp lastSeenRepositoryVersion = indexingRequest.LastVersion;
            var results = new IndexingResults<MetadataIndexingResult>()
            {
                LastSeenVersion = lastSeenRepositoryVersion
            };

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<MetadataIndexer> metadataIndexerHandle = null;
            if (this.MetadataIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out metadataIndexerHandle))
            {
                try
                {
                    metadataIndexerHandle.AddRef();

                    // Query the indexer
                    if (metadataIndexerHandle.Indexer != null)
                    {
                        // Create parameters & results wrapper objects to improve API flexiblity.
                        MetadataIndexingParameters parameters = new MetadataIndexingParameters
                        {
                            RequestedObjects = count,
                            ControlFlags = indexingRequest.ControlFlags,
                            LastObjectId = lastObjectIdForMetadataIndexing
                        };

                        results = metadataIndexerHandle.Indexer.GetNextBatch(indexingRequest, parameters);
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    metadataIndexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                string indexerName = indexingRequest.AuxiliaryIndexerId;
                if (string.IsNullOrEmpty(indexerName))
                    indexerName = "(search indexer)";
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    $"Metadata indexer \"{indexerName}\" was unavailable " +
                    "for this repository.");

            }

            return results;
        }

        public IndexingHasMoreResult HasMoreObjectsForIx(IndexingRequest indexingRequest, ObjID lastObjectIdForMix, uint threshold)
        {
            var result = new IndexingHasMoreResult() { DataAvailability = IndexerDataAvailability.Unavailable };
            uint returnVal = 0;

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<CombinedIndexer> indexerHandle = null;
            if (this.CombinedIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out indexerHandle))
            {
                try
                {
                    indexerHandle.AddRef();

                    // Query the indexer
                    if (indexerHandle.Indexer != null)
                    {
                        returnVal = indexerHandle.Indexer.HasMoreObjects(indexingRequest, threshold);
                        if (returnVal > 0)
                        {
                            result.DataAvailability = IndexerDataAvailability.OneOrMoreObjectsAvailable;
                        }
                        else
                        {
                            result.DataAvailability = IndexerDataAvailability.Unavailable;
                        }
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    indexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    "Combined indexer was unavailable for this external repository.");
            }

            result.MoreObjects = returnVal;
            return result;
        }

        public IndexingResults<CombinedIndexingResult> GetNextObjectsForIx(IndexingRequest indexingRequest, uint count, ObjID lastObjectIdForMetadataIndexing)
        {
            LogicalTimestamp lastSeenRepositoryVersion = indexingRequest.LastVersion;
            var results = new IndexingResults<CombinedIndexingResult>()
            {
                LastSeenVersion = lastSeenRepositoryVersion,
                DataAvailability = IndexerDataAvailability.Unavailable
            };

            // Get the relevant indexer and remember that we are using it (i.e. increase the reference count).
            IndexerHandle<CombinedIndexer> indexerHandle = null;
            if (this.CombinedIndexers.TryGetValue(IndexerKey.FromIndexingRequest(indexingRequest), out indexerHandle))
            {
                try
                {
                    indexerHandle.AddRef();

                    // Query the indexer
                    if (indexerHandle.Indexer != null)
                    {
                        // Create parameters & results wrapper objects to improve API flexiblity.
                        CombinedIndexingParameters parameters = new CombinedIndexingParameters
                        {
                            RequestedObjects = count,
                            ControlFlags = indexingRequest.ControlFlags,
                            LastObjectId = lastObjectIdForMetadataIndexing
                        };

                        results = indexerHandle.Indexer.GetNextBatch(indexingRequest, parameters);
                    }
                }
#if !DEBUG
                catch (UnresponsiveConnectionException)
                {
                    // Don't report the error or log it. The connection code can log & retry
                    // if it so desires.
                }
                catch (OperationCanceledException)
                {
                    // Don't report this either, this likely means the host is shutting down.
                }
#endif
                finally
                {
                    // Release the "usage hold" on the indexer, removing the last
                    // usage reference allows us to remove it from the common indexers list.
                    indexerHandle.RemoveRefAndPulse();
                }
            }
            else
            {
                host.ApplicationHost.ErrorReporter.ReportWarning(
                    host.GetConnectionFullNameAndId(indexingRequest.ExternalRepositoryConnectionId),
                    "Combined indexer was unavailable for this external repository.");
            }

            return results;
        }

        public void CreateOrUpdateIndexersForConnection(string connectionId, CrossDomain.RemoteHandle<IRepositoryConnection> connectionHandle, CyviRel.Extensibility.Applications.IApplicationContext appContextCbn)
        {
            lock (collectionsEnumerationLock)
            {
                // Collections that store newly-created indexers by connection Id. Later these are moved
                // to main Indexer collections, so that concurrent access to these collections can continue
                // unhindered (additions need only be atomic).
                var newMetadataIndexers = new List<Tuple<IndexerKey, IndexerHandle<MetadataIndexer>>>();
                var newFileDataIndexers = new List<Tuple<IndexerKey, IndexerHandle<FileDataIndexer>>>();
                var newCombinedIndexers = new List<Tuple<IndexerKey, IndexerHandle<CombinedIndexer>>>();

                // Add the built-in indexes if a repository connection exists, is enabled and has indexing enabled at all.
                if (connectionHandle != null && connectionHandle.Value.CanOpenSessions)
                {
                    bool configurationsValidated = true;

                    CrossDomain.RemoteHandle<RepositoryConnectorDeclaration> remoteRepositoryConnectorDeclaration = new CrossDomain.RemoteHandle<RepositoryConnectorDeclaration>(connectionHandle.Value.Declaration, connectionHandle.RemoteDomain);
                    SearchIndexOptions searchIndexOptions = remoteRepositoryConnectorDeclaration.Value.SearchIndexOptions;

                    if (searchIndexOptions.HasEnabledIndex() || AuxiliaryMetadataIndexerSettings.Any())
                    {
                        if (AuthenticationHelper.IsBackgroundUserAccessible(connectionId, connectionHandle, this.host.ServerVaultDataAccess) == false)
                        {
                            this.host.ApplicationHost.ErrorReporter.ReportWarning(
                                this.host.GetConnectionFullNameAndId(connectionId),
                                "Indexing is enabled for this external repository connection but the indexer user has not been authenticated. Either authenticate the indexer user or disable indexing for this connection.");

                            configurationsValidated = false;
                        }
                    }
                    else
                    {
                        configurationsValidated = false;
                    }

                    if (configurationsValidated)
                    {
                        // Proxy the search index options, in order to get MarshalByRefObject.Dispose forwarding to P2.
                        CrossDomain.RemoteHandle<SearchIndexOptions> handleSearchIndexOptions = new CrossDomain.RemoteHandle<SearchIndexOptions>(searchIndexOptions, remoteRepositoryConnectorDeclaration.RemoteDomain);

                        // Proxy the RepositoryConnectorDeclaration so that it is disposed in P2.
                        MappedRepositoryConnectorDeclaration mappedRepositoryConnectorDeclaration = new MappedRepositoryConnectorDeclaration(remoteRepositoryConnectorDeclaration);

                        if (searchIndexOptions.IsMetadataIndexingEnabled())
                        {
                            CrossDomain.RemoteHandle<FolderCrawlerOptions> crawlerOptionsHandle = new CrossDomain.RemoteHandle<FolderCrawlerOptions>(handleSearchIndexOptions.Value.MetadataIndexingOptions.FolderCrawlerOptions, remoteRepositoryConnectorDeclaration.RemoteDomain);
                            RepositoryCrawler crawler = CreateCrawler(connectionHandle, connectionId, crawlerOptionsHandle, mappedRepositoryConnectorDeclaration, handleSearchIndexOptions.Value.ErrorReportingLevel, appContextCbn);
                            if (crawler != null)
                            {
                                var searchMetadataIndexer = new MetadataIndexer(connectionId, IndexerPartition.Single, handleSearchIndexOptions, mappedRepositoryConnectorDeclaration, crawler, host);
                                newMetadataIndexers.Add(Tuple.Create(IndexerKey.CreateForSearchIndexer(connectionId, IndexerPartition.Single), new IndexerHandle<MetadataIndexer>(searchMetadataIndexer)));
                            }
                        }

                        if (searchIndexOptions.IsFileDataIndexingEnabled())
                        {
                            CrossDomain.RemoteHandle<FolderCrawlerOptions> crawlerOptionsHandle = new CrossDomain.RemoteHandle<FolderCrawlerOptions>(handleSearchIndexOptions.Value.FiledataIndexingOptions.FolderCrawlerOptions, remoteRepositoryConnectorDeclaration.RemoteDomain);
                            RepositoryCrawler crawler = CreateCrawler(connectionHandle, connectionId, crawlerOptionsHandle, mappedRepositoryConnectorDeclaration, handleSearchIndexOptions.Value.ErrorReportingLevel, appContextCbn);
                            if (crawler != null)
                            {
                                var searchFileDataIndexer = new FileDataIndexer(connectionId, IndexerPartition.Single, handleSearchIndexOptions, mappedRepositoryConnectorDeclaration, crawler, host);
                                newFileDataIndexers.Add(Tuple.Create(IndexerKey.CreateForSearchIndexer(connectionId, IndexerPartition.Single),
                                    new IndexerHandle<FileDataIndexer>(searchFileDataIndexer)));
                            }
                        }

                        if (searchIndexOptions.IsCombinedIndexingEnabled())
                        {
                            CrossDomain.RemoteHandle<FolderCrawlerOptions> crawlerOptionsHandle = new CrossDomain.RemoteHandle<FolderCrawlerOptions>(handleSearchIndexOptions.Value.CombinedIndexingOptions.FolderCrawlerOptions, remoteRepositoryConnectorDeclaration.RemoteDomain);
                            newCombinedIndexers.AddRange(CreateCombinedIndexersForSearch(connectionId, connectionHandle, crawlerOptionsHandle, handleSearchIndexOptions, mappedRepositoryConnectorDeclaration, appContextCbn));
                        }

                        // For auxiliary indexers
                        foreach (var indexerSettings in AuxiliaryMetadataIndexerSettings)
                        {
                            CreateAuxiliaryMetadataIndexer(appContextCbn, host.ServerVaultDataAccess, connectionId, indexerSettings, connectionHandle, mappedRepositoryConnectorDeclaration,
                                remoteRepositoryConnectorDeclaration.RemoteDomain, newMetadataIndexers);
                        }
                    }
                }

                // Remove indexers of this connection from the concurrent dictionaries and use locks to confirm all usage is complete before Disposing them.
                // Also add the newly-created indexers to these collections, replacing the old indexers.
                UpdateAndDisposeIndexersOfConnection(connectionId, newMetadataIndexers, newFileDataIndexers, newCombinedIndexers);
            }
        }

        private void CreateAuxiliaryMetadataIndexer(CyviRel.Extensibility.Applications.IApplicationContext applicationContext, IServerVaultDataAccess serverAccess, string connectionId, AuxObjectIndexerSettings indexerSettings, CrossDomain.RemoteHandle<IRepositoryConnection> connectionHandle,
            MappedRepositoryConnectorDeclaration mappedDeclaration, CrossDomain.RemoteDomain remoteDomain, List<Tuple<IndexerKey, IndexerHandle<MetadataIndexer>>> indexers)
        {
            int quickIntervalInHours = int.MaxValue;
            int fullIntervalInHours = int.MaxValue;
            if (indexerSettings.QuickReindexIntervalInHours < int.MaxValue)
            {
                quickIntervalInHours = (int)indexerSettings.QuickReindexIntervalInHours;
            }
            if (indexerSettings.FullReindexIntervalInHours < int.MaxValue)
            {
                fullIntervalInHours = (int)indexerSettings.FullReindexIntervalInHours;
            }

            var crawlerOptions = new CrossDomain.RemoteHandle<FolderCrawlerOptions>(new AuxiliaryCrawlerOptions(quickIntervalInHours, fullIntervalInHours, indexerSettings.IndexFolderObjects), remoteDomain);
            RepositoryCrawler crawler = CreateCrawler(connectionHandle, connectionId, crawlerOptions, mappedDeclaration, ErrorReportingLevel.ErrorsMustContextBeLost, applicationContext);
            if (crawler != null)
            {
                var indexer = new MetadataIndexer(connectionId, IndexerPartition.Single, null, mappedDeclaration, crawler, host);
                indexers.Add(Tuple.Create(IndexerKey.CreateForAuxiliaryIndexer(connectionId, indexerSettings.IndexerId), new IndexerHandle<MetadataIndexer>(indexer)));
            }

        }

        private IEnumerable<Tuple<IndexerKey, IndexerHandle<CombinedIndexer>>> CreateCombinedIndexersForSearch(string connectionId, CrossDomain.RemoteHandle<IRepositoryConnection> connectionHandle, CrossDomain.RemoteHandle<FolderCrawlerOptions> folderCrawlerOptionsHandle,
            CrossDomain.RemoteHandle<SearchIndexOptions> searchIndexOptions, MappedRepositoryConnectorDeclaration mappedDeclaration,
            CyviRel.Extensibility.Applications.IApplicationContext appContextCbn)
        {
            var partitionCount = searchIndexOptions.Value.CombinedIndexingOptions.ParallelIndexing.ParallelIndexers;
            if (partitionCount == 0) // fix a configuration problem, 0 or 1 indexers means same thing
                partitionCount = 1;

            for (uint partitionId = 0; partitionId < partitionCount; ++partitionId)
            {
                RepositoryCrawler crawler = CreateCrawler(connectionHandle, connectionId, folderCrawlerOptionsHandle, mappedDeclaration, searchIndexOptions.Value.ErrorReportingLevel, appContextCbn);
                if (crawler != null)
                {
                    var indexerPartition = new IndexerPartition(partitionId, partitionCount);
                    var combinedIndexer = new CombinedIndexer(connectionId, indexerPartition, searchIndexOptions, mappedDeclaration, crawler, host);
                    yield return Tuple.Create(IndexerKey.CreateForSearchIndexer(connectionId, indexerPartition),
                        new IndexerHandle<CombinedIndexer>(combinedIndexer));
                }
            }
        }

        private void UpdateAndDisposeIndexersOfConnection(string connectionId, List<Tuple<IndexerKey, IndexerHandle<MetadataIndexer>>> metadataIndexers, List<Tuple<IndexerKey, IndexerHandle<FileDataIndexer>>> filedataIndexers, List<Tuple<IndexerKey, IndexerHandle<CombinedIndexer>>> combinedIndexers)
        {
            // Remove the indexers from concurrent dictionaries. We want to Dispose them without holding a static lock, thus allowing
            // concurrent scans of the existing indexers to continue while these "old" indexers are being disposed.
            var disposableMetadataIndexers = RemoveIndexersOfConnection(connectionId, this.MetadataIndexers);
            var disposableFileDataIndexers = RemoveIndexersOfConnection(connectionId, this.FileDataIndexers);
            var disposableCombinedIndexers = RemoveIndexersOfConnection(connectionId, this.CombinedIndexers);

            // Now add new indexers to the dictionaries. We can do this without doing anything else, because concurrent dictionaries permit this operation inside
            // their thread-safety compartment.
            AppendIndexersByConnection(connectionId, metadataIndexers, MetadataIndexers);
            AppendIndexersByConnection(connectionId, filedataIndexers, FileDataIndexers);
            AppendIndexersByConnection(connectionId, combinedIndexers, CombinedIndexers);

            // Determine whether or not the repository change event should be registered or not.
            bool hadIndexersBefore = AnyNotEmpty(disposableMetadataIndexers, disposableFileDataIndexers, disposableCombinedIndexers);
            bool hasIndexersNow = AnyNotEmpty(metadataIndexers, filedataIndexers, combinedIndexers);

            // This operation is not threadsafe but we are locking to avoid deadlocks of changed events being fired and nullifying
            // operations in GetConfiguredIndexers which are also under the same lock.
            if (!hadIndexersBefore && hasIndexersNow)
                host.ConnectionEvents(connectionId).ObjectsChanged += RepositoryObjectsChanged;
            else if (hadIndexersBefore && !hasIndexersNow)
                host.ConnectionEvents(connectionId).ObjectsChanged -= RepositoryObjectsChanged;

            // Dispose of any no-longer-needed outdated indexers.
            DisposeIndexers<MetadataIndexer, MetadataIndexingResult, MetadataIndexingParameters>(disposableMetadataIndexers);
            DisposeIndexers<FileDataIndexer, FileDataIndexingResult, FileDataIndexingParameters>(disposableFileDataIndexers);
            DisposeIndexers<CombinedIndexer, CombinedIndexingResult, CombinedIndexingParameters>(disposableCombinedIndexers);
        }

        private void RepositoryObjectsChanged(object sender, ObjectEventArgs args)
        {
            HandleObjectsChangedEvent<MetadataIndexer, MetadataIndexingResult, MetadataIndexingParameters>(args, this.MetadataIndexers);
            HandleObjectsChangedEvent<FileDataIndexer, FileDataIndexingResult, FileDataIndexingParameters>(args, this.FileDataIndexers);
            HandleObjectsChangedEvent<CombinedIndexer, CombinedIndexingResult, CombinedIndexingParameters>(args, this.CombinedIndexers);
        }

        /// <summary>
        /// Creates a new <see cref="RepositoryCrawler"/>. This function may throw and it has the responsibility of logging the exception.
        /// </summary>
        /// <param name="repositoryConnectionHandle">Connection handle.</param>
        /// <param name="connectionId">Connection Id.</param>
        /// <param name="folderCrawlerOptionsHandle">Crawler options</param>
        /// <param name="mappedDeclaration">Connector declaration</param>
        /// <param name="errorReportingLevel">Error reporting level (crawler-specific).</param>
        /// <param name="appContext">Application context.</param>
        private RepositoryCrawler CreateCrawler(CrossDomain.RemoteHandle<IRepositoryConnection> repositoryConnectionHandle,
            string connectionId, CrossDomain.RemoteHandle<FolderCrawlerOptions> folderCrawlerOptionsHandle,
            MappedRepositoryConnectorDeclaration mappedDeclaration,
            ErrorReportingLevel errorReportingLevel, CyviRel.Extensibility.Applications.IApplicationContext appContext)
        {
            try
            {
                // Test whether crawling is allowed at all.
                ICustomCrawling crawlingSupported = repositoryConnectionHandle.Value as ICustomCrawling;
                if (crawlingSupported != null && !crawlingSupported.IsCrawlingAllowed(connectionId) )
                {
                    return null;
                }

                CrossDomain.RemoteHandle<RepositoryConnectorDeclaration> repositoryConnectorDeclaration = new CrossDomain.RemoteHandle<RepositoryConnectorDeclaration>(repositoryConnectionHandle.Value.Declaration, repositoryConnectionHandle.RemoteDomain);
                IDeltaCrawler deltaCrawler = null;
                if (crawlingSupported != null)
                {
                    AuthenticationHelperResult<IDeltaCrawler> authenticationResult;
                    try
                    {
                        authenticationResult =
                            AuthenticationHelper.ForBackgroundUser<IDeltaCrawler>(
                                connectionId,
                                connectionHandle: repositoryConnectionHandle,
                                host: this.host,
                                onError: AuthenticationHelper.OnError.Throw,
                                codeDelegate: userConfiguration => crawlingSupported.CreateDeltaCrawler(userConfiguration));
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException(string.Format(ErrorStrings.CreatingDeltaCrawlerFailed, repositoryConnectorDeclaration.Value.DisplayName), ex);
                    }
                    deltaCrawler = authenticationResult.Result;
                }

                IFullCrawler fullCrawler = null;
                if (crawlingSupported != null)
                {
                    AuthenticationHelperResult<IFullCrawler> authenticationResult;
                    try
                    {
                        authenticationResult =
                            AuthenticationHelper.ForBackgroundUser<IFullCrawler>(
                                connectionId,
                                connectionHandle: repositoryConnectionHandle,
                                host: this.host,
                                onError: AuthenticationHelper.OnError.Throw,
                                codeDelegate: userConfiguration => crawlingSupported.CreateFullCrawler(userConfiguration));
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException(string.Format(ErrorStrings.CreatingFullCrawlerFailed, repositoryConnectorDeclaration.Value.DisplayName), ex);
                    }
                    fullCrawler = authenticationResult.Result;
                }

                if (fullCrawler == null)
                {
                    // Make a handle so that MarshalByRefObject.Dispose will propagate from connector host to P2.
                    CrossDomain.RemoteHandle<CyviRel.Extensibility.ExternalRepositories.DebugOptionsDeclaration> proxyDebugOptions = new CrossDomain.RemoteHandle<DebugOptionsDeclaration>(repositoryConnectorDeclaration.Value.DebugOptions, repositoryConnectorDeclaration.RemoteDomain);
                    fullCrawler = new FolderCrawler(connectionId, appContext, host, errorReportingLevel, folderCrawlerOptionsHandle, proxyDebugOptions);

                }
                if (deltaCrawler != null)
                    return new RepositoryCrawler(mappedDeclaration, connectionId, deltaCrawler, fullCrawler);
                else
                    return new RepositoryCrawler(mappedDeclaration, connectionId, fullCrawler);
            }
            catch (Exception ex)
            {
                host.ApplicationHost.ErrorReporter.ReportError(host.GetConnectionFullNameAndId(connectionId), ex);
            }

            return null;
        }

        /// <summary>
        /// Goes through all the given <paramref name="indexers"/>, informing them about the <paramref name="eventArgs"/> using the
        /// ObjectsChanged function (if the indexers are alive).
        /// </summary>
        /// <param name="eventArgs">Event arguments that are passed to the ObjectsChanged function.</param>
        /// <param name="indexers">Indexers to pass the event information to. This operation is thread safe.</param>
        private static void HandleObjectsChangedEvent<TIndexer, TResultObject, TAdditionalParameters>(ObjectEventArgs eventArgs, ConcurrentDictionary<IndexerKey, IndexerHandle<TIndexer>> indexers)
            where TIndexer : IndexerBase<TResultObject, TAdditionalParameters>
            where TResultObject : IndexingResult
            where TAdditionalParameters : IndexerParameterBase
        {
            if (indexers == null) // can happen if the object is being disposed.
                return;

            // using this construct since a concurrent dictionary doesn't have an indexer.
            // Assume that we modify only atomically the contents & the entries, so this whole thing is thread-safe.
            foreach (var entry in indexers)
            {
                if (entry.Key.ExternalRepositoryId == eventArgs.ExternalRepositoryName)
                {
                    var currentValue = entry.Value;
                    try
                    {
                        currentValue.AddRef();

                        if (currentValue.Indexer != null)
                        {
                            currentValue.Indexer.HandleObjectsChangedEvent(eventArgs);
                        }
                    }
#if !DEBUG
                    catch (UnresponsiveConnectionException)
                    {
                        // Don't report the error or log it. The connection code can log & retry
                        // if it so desires.
                    }
                    catch (OperationCanceledException)
                    {
                        // Don't report this either, this likely means the host is shutting down.
                    }
#endif
                    finally
                    {
                        currentValue.RemoveRefAndPulse();
                    }
                }
            }
        }

        /// <summary>
        /// Removes indexers of the connection out from the dictionary. If running under a lock the collection can be used thereafter, but it's possible it won't include
        /// all the connections. The returned indexers need to be disposed.
        /// </summary>
        /// <param name="connectionId">Connection Id</param>
        /// <param name="indexers">Concurrent dictionary of indexers.</param>
        private static List<IndexerHandle<TIndexer>> RemoveIndexersOfConnection<TIndexer>(string connectionId, ConcurrentDictionary<IndexerKey, IndexerHandle<TIndexer>> indexers)
            where TIndexer : class
        {
            var selectedIndexers = new List<IndexerKey>();
            foreach (var entry in indexers)
            {
                if (entry.Key.ExternalRepositoryId == connectionId)
                {
                    selectedIndexers.Add(entry.Key);
                }
            }
            return RemoveIndexers(selectedIndexers, indexers);
        }

        /// <summary>
        /// Removes indexers named by <paramref name="indexersToRemove"/> from the given concurrent dictionary.
        /// </summary>
        /// <param name="indexersToRemove">List of keys of indexers to remove.</param>
        /// <param name="indexers">Concurrent dictionary of indexers of which to remove the given names.</param>
        private static List<IndexerHandle<TIndexer>> RemoveIndexers<TIndexer>(List<IndexerKey> indexersToRemove, ConcurrentDictionary<IndexerKey, IndexerHandle<TIndexer>> indexers)
            where TIndexer : class
        {
            var removedIndexers = new List<IndexerHandle<TIndexer>>();

            foreach (var key in indexersToRemove)
            {
                IndexerHandle<TIndexer> currentValue = null;
                indexers.TryRemove(key, out currentValue);
                removedIndexers.Add(currentValue);
            }

            return removedIndexers;
        }

        /// <summary>
        /// Takes the indexers from the list and adds them into the dictionary of indexers.
        /// </summary>
        /// <param name="newIndexers">Indexers of the connection to add in the dictionary.</param>
        /// <param name="indexers">Dictionary of indexers. This collection is concurrend, so can be used without a lock.</param>
        private static void AppendIndexersByConnection<TIndexer>(string connectionId, List<Tuple<IndexerKey, IndexerHandle<TIndexer>>> newIndexers, ConcurrentDictionary<IndexerKey, IndexerHandle<TIndexer>> indexers)
            where TIndexer : class
        {
            if (newIndexers == null)
                return;

            foreach (var indexerTuple in newIndexers)
            {
                if (false == indexers.TryAdd(indexerTuple.Item1, indexerTuple.Item2))
                    throw new ApplicationException();
            }
        }

        private static void DisposeIndexers<TIndexer, TResultObject, TAdditionalParameters>(List<IndexerHandle<TIndexer>> indexersToDispose)
            where TIndexer : IndexerBase<TResultObject, TAdditionalParameters>
            where TResultObject : IndexingResult
            where TAdditionalParameters : IndexerParameterBase
        {
            foreach (var indexer in indexersToDispose)
            {
                DisposeIndexer<TIndexer, TResultObject, TAdditionalParameters>(indexer);
            }
        }

        private static void DisposeIndexer<TIndexer, TResultObject, TAdditionalParameters>(IndexerHandle<TIndexer> indexerToDispose) 
            where TIndexer : IndexerBase<TResultObject, TAdditionalParameters> 
            where TResultObject : IndexingResult
            where TAdditionalParameters : IndexerParameterBase
        {
            if (indexerToDispose == null)
                return;

            indexerToDispose.Indexer.CancelIndexing(); // indicate that we want to cancel.
            indexerToDispose.Detach().Dispose(); // wait until all users have left the indexer before disposing it.
        }

        private static bool AnyNotEmpty(params System.Collections.IList[] collections)
        {
            foreach (var collection in collections)
            {
                if (collection != null && collection.Count > 0)
                    return true;
            }
            return false;
        }

        bool disposed;
        protected virtual void Dispose(bool disposing)
        {
            if (false == this.disposed)
            {
                this.disposed = true;
                if (disposing)
                {
                    lock (collectionsEnumerationLock)
                    {

                        // Make a list of all keys
                        HashSet<IndexerKey> allIndexerKeys = new HashSet<IndexerKey>();
                        foreach (var key in this.MetadataIndexers.Keys)
                        {
                            allIndexerKeys.Add(key);
                        }
                        foreach (var key in this.FileDataIndexers.Keys)
                        {
                            allIndexerKeys.Add(key);
                        }
                        foreach (var key in this.CombinedIndexers.Keys)
                        {
                            allIndexerKeys.Add(key);
                        }
                        foreach (var key in allIndexerKeys)
                        {
                            UpdateAndDisposeIndexersOfConnection(key.ExternalRepositoryId, null, null, null);
                        }
                    }

                }

                MetadataIndexers = null;
                FileDataIndexers = null;
                CombinedIndexers = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
