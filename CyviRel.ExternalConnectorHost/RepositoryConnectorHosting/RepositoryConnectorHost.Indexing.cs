/*
 * Serves the server's indexing and object-data calls. The indexing calls pass straight through to
 * the content indexer collection, while the vault-side searches and notifications pass straight
 * through to the server's vault data access. Object data is read through a context that holds a
 * session of the call's user. The connector's answers are read in full before the context is
 * closed, which returns the session to the cache, and are then mapped onto the vault's types and
 * properties. Version visibility checks follow the same context pattern, one connection at a time,
 * and raise object events from the answers.
 */
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The server's indexing calls, and the object data and notifications the indexers use.
    /// </summary>
    public sealed partial class RepositoryConnectorHost
    {
        /// <summary>
        /// This and the indexing calls that follow hand their arguments unchanged to the indexer
        /// collection. That collection is created in Start, so none of these calls works before the
        /// host has started.
        /// </summary>
        public RepositoryIndexerOptionsCollection GetConfiguredSearchIndexes()
        {
            return this.contentIndexers.GetConfiguredSearchIndexes();
        }

        public void SetAuxiliaryIndexersForMetadataIx(List<AuxObjectIndexerSettings> indexerSettings)
        {
            this.contentIndexers.SetAuxiliaryIndexersForMetadataIx(indexerSettings);
        }

        public uint HasMoreObjectsForMetadataIx(IndexingRequest request, ObjID lastObjectIdForMix, uint threshold)
        {
            return this.contentIndexers.HasMoreObjectsForMetadataIx(request, lastObjectIdForMix, threshold);
        }

        public IndexingResults<MetadataIndexingResult> GetNextObjectsForMetadataIx(IndexingRequest request, uint count, ObjID lastObjectIdForMix)
        {
            return this.contentIndexers.GetNextObjectsForMetadataIx(request, count, lastObjectIdForMix);
        }

        public uint HasMoreObjectsForFiledataIx(IndexingRequest request, uint threshold)
        {
            return this.contentIndexers.HasMoreObjectsForFiledataIx(request, threshold);
        }

        public IndexingResults<FileDataIndexingResult> GetNextFilesForFiledataIx(IndexingRequest request, uint count, bool includeFullSetOfFileIds)
        {
            return this.contentIndexers.GetNextFilesForFiledataIx(request, count, includeFullSetOfFileIds);
        }

        public IndexingHasMoreResult HasMoreObjectsForIx(IndexingRequest request, ObjID lastObjectIdForMix, uint threshold)
        {
            return this.contentIndexers.HasMoreObjectsForIx(request, lastObjectIdForMix, threshold);
        }

        public IndexingResults<CombinedIndexingResult> GetNextObjectsForIx(IndexingRequest request, uint count, ObjID lastObjectIdForMix)
        {
            return this.contentIndexers.GetNextObjectsForIx(request, count, lastObjectIdForMix);
        }

        /// <summary>
        /// Reads the objects from their connector and maps them onto the vault; objects the
        /// connector cannot give are left out, so the result may be shorter than the request.
        /// The connector gives no access control lists: those of the objects are empty.
        /// </summary>
        public IEnumerable<MappedObjectInfoAndProperties> GetObjectInfoAndPropertiesFromSingleProviderIfAvailable(
            CallContext ctx,
            MissingValues missingValues,
            string connectionId,
            List<ObjectVersionIdentity> objectVersions,
            RequestPartUsage aclUsage,
            RequestPartUsage propertiesUsage)
        {
            // The caller's properties usage becomes the metadata usage, and files are always
            // optional. Only the mapped half of each pair is kept, and the connector's own data is
            // dropped.
            return this.GetObjectInfosFromSingleProviderIfAvailable(ctx, objectVersions, connectionId, propertiesUsage, RequestPartUsage.Optional).Select(o => o.Mapped).ToList();
        }

        /// <summary>
        /// Reads the objects from their connector: each as mapped onto the vault, with the
        /// connector's data of it. Objects the connector cannot give are left out.
        /// </summary>
        public IEnumerable<(MappedObjectInfoAndProperties Mapped, ObjectVersionData Connector)> GetObjectInfosFromSingleProviderIfAvailable(
            CallContext ctx,
            List<ObjectVersionIdentity> objectVersions,
            string connectionId,
            RequestPartUsage metadataUsage,
            RequestPartUsage filesUsage)
        {
            // Close is reached only after the connector has answered. If the connector call
            // throws, the using block disposes the context without closing it.
            using (RepositoryConnectorContext context = this.GetContext(ctx, connectionId))
            {
                MappedRepositoryConnectorDeclaration mapped = context.MappedDeclaration;
                // Both the request and the later mapping use the declaration's type and property
                // maps, so the request and the mapping agree on which types and properties exist.
                var request = new HostObjectVersionDataRequest(context.Declaration.Value, mapped.Types, mapped.Properties)
                    .SetObjectInfoRequest(metadataUsage)
                    .SetIndexingInfoRequest(RequestPartUsage.Optional);
                // The answers are materialized before Close, so any lazy enumeration finishes
                // while the session is still held.
                List<ObjectVersionDataResponse> responses = context.Session.GetObjectData(objectVersions, request).ToList();
                context.Close();
                // Failed responses are dropped silently, so the result can be shorter than the
                // request. ToList runs the mapping inside the using block, while the mapped
                // declaration is still at hand.
                return responses.Where(r => r.Successful).Select(r => (Map(r, mapped, connectionId), r.Result)).ToList();
            }
        }

        public IEnumerable<ObjectVersionEx> SearchForObjectsById(CallInformation callInformation, IEnumerable<ObjID> objIds)
        {
            // The ids are copied into a list before they are handed to the server.
            return this.ServerVaultDataAccess.SearchForObjectsById(callInformation, objIds.ToList());
        }

        public void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType)
        {
            this.ServerVaultDataAccess.NotifyIndexers(indexInfo, eventType);
        }

        public void NotifyObjectsChangedInRepository(List<ObjID> objIds)
        {
            this.ServerVaultDataAccess.NotifyObjectsChangedInRepository(objIds);
        }

        /// <summary>
        /// Asks the connectors whether the user still sees the object versions; those gone or
        /// changed are raised as removed or updated objects of their connections.
        /// </summary>
        public void VerifyVersionVisibility(CallContext ctx, VersionVisibilityCheckContext checkContext, ObjVerCollection objVers)
        {
            // There is one context, and so one connector call, per connection. For example, five
            // versions spread over two connections make two calls.
            foreach (var objVersOfConnection in objVers.GroupBy(o => o.RepositoryConnectionId))
            {
                using (RepositoryConnectorContext context = this.GetContext(ctx, objVersOfConnection.Key))
                {
                    // The answers are materialized before any events are raised or the session is
                    // returned.
                    var responses = context.Session.CheckVersionVisibility(objVersOfConnection.Select(o => o.ToIdentity()).ToList()).ToList();
                    this.Events.RaiseObjectEvents(context, responses);
                    // Close follows the events, so if raising an event throws, the context is
                    // disposed without being closed.
                    context.Close();
                }
            }
        }

        /// <summary>
        /// The vault's view of an object: its id of the connection's object type, its type,
        /// title, files, and the properties that the declaration maps onto the vault.
        /// </summary>
        private static MappedObjectInfoAndProperties Map(ObjectVersionDataResponse response, MappedRepositoryConnectorDeclaration mapped, string connectionId)
        {
            ObjectVersionData data = response.Result;
            // The object's id is derived from the connection's mapped declaration and the
            // connection id. The same id fills the object-level info and its original id.
            ObjID objID = data.Identity.ToObjId(mapped, connectionId);
            var objectInfo = new SearchResultsItem
            {
                ObjVer = ToObjVer(objID, data.Identity),
                Title = data.Title,
                ObjectLevelInfo = new ItemInfo { ObjID = objID, Name = data.Title, OriginalObjID = objID }
            };
            // Each file's version takes the object version's sort key, so files sort together with
            // their object's version.
            foreach (FileData file in data.Files)
            {
                objectInfo.Files.Add(new ObjectFile
                {
                    FileVersion = new FileVer { FileId = new FileId { RepositoryFileId = file.Id }, RepositoryFileVersionId = file.Version, VersionSortKey = data.Identity.SortKey },
                    Title = file.Title,
                    Extension = file.Extension,
                    LogicalSize = file.Size,
                    LastModifiedUtc = file.LastModifiedUtc
                });
            }
            var properties = new PropertyValueCollection();
            // Properties that the declaration does not map are left out, and every kept value is
            // stored as text.
            foreach (var property in data.Properties.Where(p => mapped.Properties.ContainsKey(p.Key)))
            {
                properties.Add(new PropertyValue(mapped.Properties[property.Key], TypedValue.Text(property.Value)));
            }
            // The connector's object type is used when it is given and mapped. Otherwise the
            // object type comes from the id. For example, a null or unmapped type falls back to
            // objID.Type.
            int objectType = data.ObjectType != null && mapped.Types.TryGetValue(data.ObjectType, out int type) ? type : objID.Type;
            return new MappedObjectInfoAndProperties(objectType, data.Identity, data.Identity, objectInfo, properties, new AccessControlList(),
                data.GetLastChangeForIndexing(ExtensionMethods.LastChangeUnavailable.UseObjectVersionInfo), response);
        }
    }
}
