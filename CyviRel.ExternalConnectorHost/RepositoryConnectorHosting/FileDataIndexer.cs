using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;
using CyviRel.Common.Definitions.Identity;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Indexing FileDataIndexer.
    ///   Implementation consists mainly of two main parts.
    ///   - Type overriding and methods for converting it into FileDataIndexingResults (ConvertToIndexerResults and ConvertToRemovedIndexerResults).
    ///   - Generic component that iterates through 1) the connector, and 2) the CyviRel itself (in case the connector wants to notify the server about any changes that were created during the indexing process).
    /// </summary>
    public class FileDataIndexer : IndexerBase<FileDataIndexingResult, FileDataIndexingParameters>
    {
        /// <summary>
        /// The file/data indexers constructor.
        /// </summary>
        public FileDataIndexer(string externalRepository, IndexerPartition partition, RemoteHandle<SearchIndexOptions> searchIndexOptionsCbn, MappedRepositoryConnectorDeclaration mappedDeclaration, RepositoryCrawler crawler, RepositoryConnectorHost host)
            : base
            (
                new IndexInfo() { ExternalRepository = externalRepository, IndexedDataType = IndexedDataType.FileDataIndexing },
                partition,
                searchIndexOptionsCbn,
                mappedDeclaration,
                crawler,
                host,
                searchIndexOptionsCbn?.Value.FiledataIndexingOptions.NotifyServerAboutChangesDuringIndexing ?? false
            )
        {
        }

        /// <summary>
        /// Converts objects into indexing results
        /// </summary>
        /// <param name="foundObjects"></param>
        /// <param name="afterBatch"></param>
        protected override IReadOnlyList<FileDataIndexingResult> ConvertToIndexerResults(IReadOnlyList<ObjectVersionIdentity> foundObjects, LogicalTimestamp afterBatch, FileDataIndexingParameters customParameters)
        {
            // One result per file, so an object with several files contributes several consecutive
            // results.
            var results = new List<FileDataIndexingResult>();

            // When access control lists are indexed, object metadata is always requested rather
            // than only when needed.
            var readAcl = this.RepositoryIndexerOptionsCbn?.IndexAccessControlLists ?? false;

            // Objects that are not available are left out, so each result takes its object's
            // identity from the connector's data of it.
            var metadatas = this.Host.GetObjectInfosFromSingleProviderIfAvailable(CallContext.Background, foundObjects.ToList(), this.RepositoryConnectionId,
                readAcl ? RequestPartUsage.Optional : RequestPartUsage.NotRequired, RequestPartUsage.Required).ToList();

            // Every file is stamped with an ignored timestamp here; only the last result later
            // receives the real batch position.
            var notUsed = LogicalTimestamp.Ignored();
            for (int i = 0; i < metadatas.Count; i++)
            {
                var objectIdentity = metadatas[i].Connector.Identity;
                var objectData = metadatas[i].Mapped;

                // The connector's last change time falls back to the DateTime default when the
                // connector does not provide one.
                results.AddRange(objectData.GetAsFileInfoForFix(false, notUsed, customParameters.IncludeAllFileIds, ExtensionMethods.GetLastChangeForIndexing(metadatas[i].Connector, ExtensionMethods.LastChangeUnavailable.UseDateTimeDefault)).Select
                (
                    (file) => new FileDataIndexingResult()
                    {
                        ObjectIdentity = objectIdentity,
                        File = file
                    }
                ));
            }

            // Assign batch version to the last found object.
            if (results.Count > 0)
                results.Last().File.LogicalVersion = afterBatch;

            return results;
        }

        /// <summary>
        /// Converts the indexing results to removed indexing results
        /// </summary>
        protected override IReadOnlyList<FileDataIndexingResult> ConvertToRemovedIndexerResults(IReadOnlyList<ConnectorCallResult> removedObjects, LogicalTimestamp afterBatch, FileDataIndexingParameters customParameters)
        {
            // We need to have access to "original object version" in order to resolve the indexing id!
            var removedObjectsById = removedObjects.ToDictionary(key => key.OriginalObjVer, key => key, ObjID.EqualityComparer);

            // Removed objects are looked up on the server side by their original version, because
            // the connector no longer has them.
            var removedObjectsBySourceId = this.Host.SearchForObjectsById(CallContext.Background.CallInformation, removedObjects.Select((ro) => ro.OriginalObjVer));

            LogicalTimestamp notUsed = LogicalTimestamp.Ignored();
            var results = new List<FileDataIndexingResult>();

            // Each file is mapped back to its removed entry by object id; a file whose id is not
            // among the removed objects throws KeyNotFoundException from the dictionary lookup.
            results.AddRange(removedObjectsBySourceId.SelectMany((r) => r.GetAsFileInfoForFIX(true, notUsed, customParameters.IncludeAllFileIds).ToList()).Select
            (
                (file) => new FileDataIndexingResult()
                {
                    ObjectIdentity = removedObjectsById[file.ObjFileVersion.ObjId].OriginalObjectVersionIdentity,
                    File = file
                }
            ));

            // Assign batch version to the last found object.
            if (results.Count > 0)
                results.Last().File.LogicalVersion = afterBatch;

            // An empty list is returned when nothing matched, and then no batch position is
            // recorded.
            return results;
        }

        /// <summary>
        /// Returns the object id of the given indexing result.
        /// </summary>
        /// <param name="result"></param>
        protected override ObjID GetObjId(FileDataIndexingResult result)
        {
            // Used by the base indexer to identify the object a result belongs to.
            return result.File.ObjectData.ObjectLevelInfo.ObjID;
        }
    }
}
