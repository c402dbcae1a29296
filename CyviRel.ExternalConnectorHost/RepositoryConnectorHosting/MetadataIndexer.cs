using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Produces metadata index entries for one external repository and partition, one entry with a
	/// single version per object.
	/// </summary>
	public class MetadataIndexer : IndexerBase<MetadataIndexingResult, MetadataIndexingParameters>
	{
		/// <summary>
		/// Whether the server is told about changes during indexing comes from the metadata
		/// indexing options and defaults to off when no options are given.
		/// </summary>
		public MetadataIndexer(string externalRepository, IndexerPartition partition,
			RemoteHandle<SearchIndexOptions> searchIndexOptionsCbn, MappedRepositoryConnectorDeclaration mappedDeclaration, RepositoryCrawler crawler, RepositoryConnectorHost host) 
			: base(new IndexInfo {ExternalRepository = externalRepository, IndexedDataType = IndexedDataType.Metadata}, 
				  partition, searchIndexOptionsCbn, mappedDeclaration, crawler, host,
				  searchIndexOptionsCbn?.Value.MetadataIndexingOptions.NotifyServerAboutChangesDuringIndexing ?? false)
		{
		}

		/// <summary>
		/// Converts found external repository objects to CyviRel indexer results
		/// </summary>
		/// <param name="foundObjects">Objects found in an external repository.</param>
		/// <param name="afterBatch">Crawling position after this batch.</param>
		/// <param name="customParameters">Custom parameters related to this index.</param>
		/// <returns>Indexed results.</returns>
		protected override IReadOnlyList<MetadataIndexingResult> ConvertToIndexerResults(IReadOnlyList<ObjectVersionIdentity> foundObjects, LogicalTimestamp afterBatch, MetadataIndexingParameters customParameters)		
		{
			// Access rights are requested only when the options ask for them; with no options they
			// are skipped. Even then they are optional, so a result may lack an ACL and gets an
			// empty list further down.
			var retrieveAcls = (RepositoryIndexerOptionsCbn?.IndexAccessControlLists ?? false);
			// We need to reload the objects because the host instance containing the objects may be for another crawler (Differentially crawled metadata and full-text).
			// Also, we want the full version history here.
			var results = Host.GetObjectInfoAndPropertiesFromSingleProviderIfAvailable(CallContext.Background, MissingValues.Ignore, RepositoryConnectionId,
				foundObjects.ToList(), retrieveAcls ? RequestPartUsage.Optional : RequestPartUsage.NotRequired, RequestPartUsage.Required)
				.ToList();

			// Since we're using Differential crawling, we don't need to initialize the file history
			var initialFileHistory = LogicalTimestamp.Ignored();

			var mixResults = new List<MetadataIndexingResult>();
			foreach (var result in results)
			{
				var objIdInfoForMix = new ObjIDInfoForMIX
				{
					ObjID = result.ObjectInfo.ObjectLevelInfo.ObjID,
					LatestCheckedInVersion = result.ObjectInfo.Version,
					VersionForMIX = initialFileHistory,		// Necessary to initialize file history if crawling fulltext as we need to distinguish between an empty file history and an uninitialized one.
					ObjectFlags = result.ObjectInfo.ObjectLevelInfo.ItemFlags,
					LastModifiedForIndexing = result.LastModifiedDateForIndexing
				};
				var objVerInfoForMix = new ObjVerInfoForMIX
				{
					Acl = result.Acl ?? new AccessControlList(),
					ExtIdStatus = ExtIdStatus.Global,
					ExtId = null,
					Files = result.ObjectInfo.Files,
					ObjVer = new ObjVer(result.ObjectInfo.ObjectLevelInfo.ObjID, result.ObjectInfo.Version),
					OriginalObjID = result.ObjectInfo.ObjectLevelInfo.OriginalObjID
				};
				var objVerDataForMix = new ObjVerDataForMIX() // Keys are not needed when indexing
				{
					ObjVerInfoForMIX = objVerInfoForMix,
					ObjectData = result.ObjectInfo,
					PropertyValues = result.Properties,
					VersionCommnentHistory = new PropertyValue()
				};

				var objVersions = new List<ObjVerDataForMIX>();
				objVersions.Add(objVerDataForMix);

				var mixIndexerResult = new MetadataIndexingResult
				{
					ObjectIdentity = objVerDataForMix.ObjVerInfoForMIX.ObjVer.ToIdentity(),
					Object = objIdInfoForMix,
					Versions = objVersions
				};
				mixResults.Add(mixIndexerResult);
			}
			// Only the last result of a found batch carries the crawl position after the batch;
			// every earlier result keeps the ignored timestamp. An empty batch records no
			// position.
			if (mixResults.Count > 0)
				mixResults.Last().Object.VersionForMIX = afterBatch;
			return mixResults;
		}

		protected override IReadOnlyList<MetadataIndexingResult> ConvertToRemovedIndexerResults(IReadOnlyList<ConnectorCallResult> removedObjects, LogicalTimestamp afterBatch, MetadataIndexingParameters customParameters)
		{
			// Since we're using Differential crawling, we don't need to give a checkpoint
			var notUsed = LogicalTimestamp.Ignored();

			var mixResults = new List<MetadataIndexingResult>();
			foreach (var removedObject in removedObjects)
			{
				// A removed object is sent as destroyed, with an empty version, no flags and the
				// minimum modification date, because only its identity matters for removal.
				var objIdInfoForMix = new ObjIDInfoForMIX
				{
					ObjID = removedObject.OriginalObjVer,
					Destroyed = true,
					LatestCheckedInVersion = new ObjVerVersion(),
					VersionForMIX = notUsed,
					ObjectFlags = new ItemFlags(),
					LastModifiedForIndexing = DateTime.MinValue
				};
				var objVerInfoForMix = new ObjVerInfoForMIX
				{
					Acl = new AccessControlList(),
					ExtIdStatus = ExtIdStatus.Global,
					ExtId = null,
					Files = new ObjectFileCollection(),
					ObjVer = new ObjVer(removedObject.OriginalObjVer, ObjVerVersion.Latest()),
					OriginalObjID = new ObjID()
				};
				var objVerDataForMix = new ObjVerDataForMIX() // Keys are not needed when indexing
				{
					ObjVerInfoForMIX = objVerInfoForMix,
					ObjectData = new ObjectVersionEx(),
					PropertyValues = new PropertyValueCollection(),
					VersionCommnentHistory = new PropertyValue()
				};

				var objVersions = new List<ObjVerDataForMIX>();
				objVersions.Add(objVerDataForMix);

				var mixIndexerResult = new MetadataIndexingResult
				{
					ObjectIdentity = removedObject.OriginalObjectVersionIdentity,
					Object = objIdInfoForMix,
					Versions = objVersions
				};
				mixResults.Add(mixIndexerResult);
			}
			// As with found objects, only the last removal result carries the position after the
			// batch, so the checkpoint advances once per batch. An empty list leaves it unchanged.
			if (mixResults.Count > 0)
				mixResults.Last().Object.VersionForMIX = afterBatch;
			return mixResults;
		}

		protected override void VerifyBatch(IList<MetadataIndexingResult> results)
		{
			var objectIdentities = new HashSet<Identity>();
			// The index only advances when an item is kept; after RemoveAt the next item moves
			// into slot i, so it must not be skipped. The first occurrence of an identity is kept
			// and later ones are removed, one warning each. For example, identities A, B, A, A
			// leave A, B and produce two warnings.
			for (int i = 0; i < results.Count;)
			{
				var result = results[i];
				if (objectIdentities.Contains(result.ObjectIdentity))
				{
					Host.ApplicationHost.ErrorReporter.ReportWarning(
						Host.GetConnectionFullNameAndId(RepositoryConnectionId), 
						$"Crawler of the vault \"{Host.GetVaultGuid()}\" returned a duplicate " +
						$"of the object: {result.ObjectIdentity.ToString()}.");
					results.RemoveAt(i);
					continue;
				}
				++i;
				objectIdentities.Add(result.ObjectIdentity);
			}
		}

		/// <summary>
		/// Duplicates are detected by ObjectIdentity, while this returns the ObjID of the object.
		/// </summary>
		protected override ObjID GetObjId(MetadataIndexingResult result)
		{
			return result.Object.ObjID;
		}
	}
}
