// Stand-in for the document server: its indexing requests to the repository connector host, with their native data passed through the bridge.
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        [Command("indexes", "", "lists the search indexes of the repository connections: connection, data, ACLs, partitions, engine, object types")]
        private string SearchIndexes(string[] arguments)
        {
            return string.Join("\n", this.GetRepositoryConnectorHost().GetConfiguredSearchIndexes().Select(ThroughNative));
        }

        [Command("ix", "CONNECTIONID|--aux metadata|files|combined|INDEXERID [OPTIONS]",
            "indexes a connection's metadata, files or both, batch by batch until no more objects (OPTIONS: --partition N/M, --batch K, 10 by default); "
            + "--aux sets the object indexers with external paths as the auxiliary indexers and indexes the metadata for one of them")]
        private string Index(string[] arguments)
        {
            RepositoryConnectorHost host = this.GetRepositoryConnectorHost();
            string[] options = (arguments.ElementAtOrDefault(2) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string Option(string name) => options.SkipWhile(o => o != name).ElementAtOrDefault(1);
            uint batch = uint.Parse(Option("--batch") ?? "10");
            if (arguments[0] != "--aux")
            {
                return this.Index(host, arguments[0], null, arguments[1], Option("--partition"), batch);
            }
            var settings = this.GetObjectIndexerHost().GetObjectIndexerConfigurations().Select(ThroughNative).Where(s => s.ExternalRepositoryPaths.Any()).ToList();
            // The server sets the auxiliary indexers when they change, not on each run: setting them recreates the connections' indexers.
            var auxiliaryIndexers = Tuple.Create(host, string.Join(" ", settings.Select(s => s.IndexerId + "="
                + string.Join(",", s.ExternalRepositoryPaths.Select(p => p.Info.ExternalViewID.RepositoryConnectionId + ":" + p.Info.ExternalViewID.RepositoryItemId)))));
            if (!auxiliaryIndexers.Equals(this.auxiliaryIndexers))
            {
                host.SetAuxiliaryIndexersForMetadataIx(settings);
                this.auxiliaryIndexers = auxiliaryIndexers;
            }
            AuxObjectIndexerSettings indexer = settings.FirstOrDefault(s => s.IndexerId == arguments[1]) ?? throw new ArgumentException("No object indexer " + arguments[1] + " with external paths");
            return string.Join("\n", indexer.ExternalRepositoryPaths.Select(p => p.Info.ExternalViewID.RepositoryConnectionId).Distinct()
                .Select(connectionId => this.Index(host, connectionId, indexer.IndexerId, "metadata", null, batch)));
        }

        /// <summary>
        /// The auxiliary indexers last set, with the host they were set on.
        /// </summary>
        private Tuple<RepositoryConnectorHost, string> auxiliaryIndexers;

        /// <summary>
        /// Gets the timestamp each index was last given, by connection, index (or auxiliary
        /// indexer) and partition: the next indexing of the index continues from it.
        /// </summary>
        public Dictionary<string, LogicalTimestamp> IndexingTimestamps { get; } = new Dictionary<string, LogicalTimestamp>();

        private RepositoryConnectorHost GetRepositoryConnectorHost()
        {
            var holder = (CRepositoryConnectorHostHandle*)this.GetServiceHostHolder(CServiceHostKind.RepositoryConnector);
            return holder != null ? Module1.GetRepositoryConnectorHost(holder)
                : throw new InvalidOperationException("No repository connector host runs: no metadata-layer licence, or no application offers repository connections.");
        }

        /// <summary>
        /// The server's loop: asks whether there are more objects and takes the next batch, each
        /// request read from its native form, carrying the last batch's timestamp, natively, to
        /// the next request; the first request continues from where the index was left. Each
        /// entry is given as the server reads it from its native form, and the server keeps the
        /// objects it indexed.
        /// </summary>
        private string Index(RepositoryConnectorHost host, string connectionId, string auxiliaryIndexerId, string kind, string partition, uint batch)
        {
            var native = (CMF_IndexingRequest*)NativeHeap.Allocate((uint)sizeof(CMF_IndexingRequest));
            native->ControlFlags = 3;
            string index = connectionId + " " + (auxiliaryIndexerId ?? kind) + (partition != null ? " " + partition : "");
            if (this.IndexingTimestamps.TryGetValue(index, out LogicalTimestamp last))
            {
                Module1.ConvertToNative(last, &native->LastVersion);
            }
            else
            {
                // The first request carries an empty position: the indexer starts from the beginning.
                native->LastVersion.Type = CMF_LogicalTimestampType.CMF_LTT_MThreeEvents;
            }
            native->ExternalRepositoryConnectionId = (int)NativeHeap.AllocateString(connectionId);
            native->AuxiliaryIndexerId = (int)NativeHeap.AllocateString(auxiliaryIndexerId);
            if (partition != null)
            {
                var nativePartition = (CMF_IndexerPartition*)NativeHeap.Allocate((uint)sizeof(CMF_IndexerPartition));
                nativePartition->PartitionId = uint.Parse(partition.Split('/')[0]);
                nativePartition->PartitioningRule.PartitionCount = int.Parse(partition.Split('/')[1]);
                native->Partition = (int)nativePartition;
            }
            var entries = new List<string>();
            int batches = 0;
            try
            {
                for (IndexingRequest request = Module1.ConvertFromNative(native); ; request = Module1.ConvertFromNative(native))
                {
                    this.IndexingTimestamps[index] = request.LastVersion;
                    LogicalTimestamp lastSeen;
                    if (kind == "metadata")
                    {
                        if (host.HasMoreObjectsForMetadataIx(request, null, batch) == 0)
                        {
                            break;
                        }
                        var results = host.GetNextObjectsForMetadataIx(request, batch, null);
                        entries.AddRange(results.Results.Select(this.ThroughNative));
                        lastSeen = results.LastSeenVersion;
                    }
                    else if (kind == "files")
                    {
                        if (host.HasMoreObjectsForFiledataIx(request, batch) == 0)
                        {
                            break;
                        }
                        var results = host.GetNextFilesForFiledataIx(request, batch, true);
                        entries.AddRange(results.Results.Select(this.ThroughNative));
                        lastSeen = results.LastSeenVersion;
                    }
                    else if (kind == "combined")
                    {
                        if (host.HasMoreObjectsForIx(request, null, batch).MoreObjects == 0)
                        {
                            break;
                        }
                        var results = host.GetNextObjectsForIx(request, batch, null);
                        entries.AddRange(results.Results.Select(this.ThroughNative));
                        lastSeen = results.LastSeenVersion;
                    }
                    else
                    {
                        throw new ArgumentException("No index " + kind);
                    }
                    batches++;
                    Module1.SetNone(&native->LastVersion);
                    Module1.ConvertToNative(lastSeen, &native->LastVersion);
                }
            }
            finally
            {
                Module1.SetNone(&native->LastVersion);
                NativeHeap.Free((void*)native->ExternalRepositoryConnectionId);
                NativeHeap.Free((void*)native->AuxiliaryIndexerId);
                NativeHeap.Free((void*)native->Partition);
                NativeHeap.Free(native);
            }
            return string.Join("\n", entries.Concat(new[] { string.Format("{0} {1}: {2} batches, {3} entries", connectionId, auxiliaryIndexerId ?? kind, batches, entries.Count) }));
        }

        private static string ThroughNative(RepositoryIndexerOptions options)
        {
            var native = (CMF_RepositoryIndexerOptions*)Module1.calloc(1, (uint)sizeof(CMF_RepositoryIndexerOptions));
            try
            {
                Module1.ConvertToNative(options, native);
                var types = new IntegerCollection();
                Module1.ConvertFromNative(&native->RelevantObjectTypes, types);
                return string.Format("{0} {1} acl={2} partitions={3} engine={4} types=[{5}]", Text(native->IndexInfo.ExternalRepository), (IndexedDataType)native->IndexInfo.IndexedDataType,
                    native->IndexAccessControlLists, native->PartitioningRule.PartitionCount, native->SearchEngineOptions.Engine, string.Join(",", types));
            }
            finally
            {
                Module1.ScalarDeletingDestructor(native, 1);
            }
        }

        private string ThroughNative(MetadataIndexingResult result)
        {
            var native = (CMF_ObjIDInfoForMIX*)Module1.calloc(1, (uint)sizeof(CMF_ObjIDInfoForMIX));
            var version = (CMF_ObjVerDataForMIX*)Module1.calloc(1, (uint)sizeof(CMF_ObjVerDataForMIX));
            try
            {
                Module1.ConvertToNative(result.Object.ObjID, &native->ObjID);
                native->Destroyed = result.Object.Destroyed;
                Module1.ConvertToNative(result.Object.LatestCheckedInVersion, &native->LatestCheckedInVersion);
                Module1.ConvertToNative(result.Object.VersionForMIX, &native->VersionForMIX);
                Module1.ConvertToNative(result.Object.ObjectFlags, &native->ObjectFlags);
                native->LastModifiedForIndexing = result.Object.LastModifiedForIndexing.Ticks;
                Module1.ConvertToNative(result.Versions.Single(), version);
                this.Store.Indexed(result.Object.ObjID, result.Versions.Single().ObjectData, native->Destroyed);
                var properties = new PropertyValueCollection();
                Module1.ConvertFromNative(&version->PropertyValues, properties);
                return Show(Module1.ConvertFromNative(&native->ObjID), native->Destroyed, properties, version->ObjVerInfoForMIX.FileCount);
            }
            finally
            {
                Module1.ScalarDeletingDestructor(native, 1);
                Module1.ScalarDeletingDestructor(version, 1);
            }
        }

        private string ThroughNative(FileDataIndexingResult result)
        {
            var native = (CMF_FileInfoForFIX*)Module1.calloc(1, (uint)sizeof(CMF_FileInfoForFIX));
            try
            {
                Module1.ConvertToNative(result.File.ObjFileVersion, &native->ObjFileVer);
                Module1.ConvertToNative(result.File.LogicalVersion, &native->VersionForFIX);
                native->Destroyed = result.File.Destroyed;
                this.Store.Indexed(result.File.ObjFileVersion.ObjId, result.File.ObjectData, native->Destroyed);
                ObjFileVer file = Module1.ConvertFromNative(&native->ObjFileVer);
                return Show(file.ObjId, native->Destroyed, null, 0) + " file " + file.FileVer.FileId.RepositoryFileId;
            }
            finally
            {
                Module1.ScalarDeletingDestructor(native, 1);
            }
        }

        private string ThroughNative(CombinedIndexingResult result)
        {
            var native = (CMF_ObjectDataForIX*)Module1.calloc(1, (uint)sizeof(CMF_ObjectDataForIX));
            try
            {
                Module1.ConvertToNative(result.Object, native);
                this.Store.Indexed(result.Object.PrimaryId, result.Object.ObjectData, native->Destroyed);
                var properties = new PropertyValueCollection();
                Module1.ConvertFromNative(&native->ObjectData.PropertyValues, properties);
                return Show(Module1.ConvertFromNative(&native->PrimaryId), native->Destroyed, properties, native->ObjectData.ObjectVersionEx.ObjectVersion.FileCount);
            }
            finally
            {
                Module1.ScalarDeletingDestructor(native, 1);
            }
        }

        private static string Show(ObjID objID, bool destroyed, PropertyValueCollection properties, uint files)
        {
            return objID.Type + ":" + objID.RepositoryConnectionId + objID.RepositoryItemId + (destroyed ? " destroyed"
                : properties == null ? "" : " [" + string.Join(" ", properties.Select(p => p.PropertyDef + "=" + p.Value.Value.Text)) + "] files=" + files);
        }

        private static string Text(int pointer)
        {
            return pointer != 0 ? new string((char*)pointer) : null;
        }
    }
}
