/*
 * Turns crawler batches into index entries that carry both object data and metadata. Found objects
 * are fetched through the host and wrapped with their properties, ACLs and file ids, while removed
 * objects become entries marked destroyed. In either kind of batch only the last entry carries the
 * batch timestamp, and the rest get an ignored sentinel. VerifyBatch drops repeated identities,
 * and GetObjId exposes the primary id of each entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class CombinedIndexer : IndexerBase<CombinedIndexingResult, CombinedIndexingParameters>
	{
		/// <summary>
		/// Indexes both data types for the repository; notification of changes during indexing
		/// follows the search index options and is off when no options handle is given.
		/// </summary>
		public CombinedIndexer(
			string externalRepository,
			IndexerPartition partition,
			ApplicationHosting.CrossDomain.RemoteHandle<CyviRel.Extensibility.ExternalRepositories.SearchIndexOptions> searchIndexOptionsCbn,
			MappedRepositoryConnectorDeclaration mappedDeclaration,
			RepositoryCrawler crawler,
			RepositoryConnectorHost host)
			: base(
				new Common.Types.IndexInfo()
				{
					ExternalRepository = externalRepository,
					IndexedDataType = Common.Types.IndexedDataType.Both
				},
				partition,
				searchIndexOptionsCbn,
				mappedDeclaration,
				crawler,
				host,
				searchIndexOptionsCbn?.Value.MetadataIndexingOptions.NotifyServerAboutChangesDuringIndexing ?? false
				)
		{ }

		protected override IReadOnlyList<CombinedIndexingResult> ConvertToIndexerResults(IReadOnlyList<Extensibility.ExternalRepositories.ObjectVersionIdentity> foundObjects, Common.Types.LogicalTimestamp afterBatch, CombinedIndexingParameters customParameters)
		{
			// ACLs are requested as optional only when the repository options enable ACL indexing;
			// otherwise they are not requested, and with no options they stay off.
			var readAcl = RepositoryIndexerOptionsCbn?.IndexAccessControlLists ?? false;
			var info = Host.GetObjectInfoAndPropertiesFromSingleProviderIfAvailable(
				CallContext.Background,
				Extensibility.ExternalRepositories.MissingValues.Ignore,
				RepositoryConnectionId,
				foundObjects.ToList(),
				readAcl ? Extensibility.ExternalRepositories.RequestPartUsage.Optional
					: Extensibility.ExternalRepositories.RequestPartUsage.NotRequired,
				Extensibility.ExternalRepositories.RequestPartUsage.Required
			).ToList();

			var notUsed = Common.Types.LogicalTimestamp.Ignored();
			var results = new List<CombinedIndexingResult>();

			foreach (var objectInfo in info)
			{
				var indexMetadata = new Common.Types.ObjectIndexMetadata()
				{
					LastModifiedForIndexing = objectInfo.LastModifiedDateForIndexing,
					VersionForIX = notUsed, // only the last result will be used to update the timestamp so we set this to a sentinel value for now
				};

				// Every file of the object version is listed as updated, so a version with three
				// files yields three file ids.
				var indexObject = new Common.Types.ObjectDataForIX()
				{
					PrimaryId = objectInfo.ObjectInfo.ObjectLevelInfo.ObjID,
					ObjectData = new Common.Types.ObjectVersionExWithProperties(objectInfo.ObjectInfo, objectInfo.Properties, objectInfo.Acl),
					UpdatedFiles = new Common.Types.FileIdCollection(
						objectInfo.ObjectInfo.Files.Select(f => f.FileVersion.FileId).ToList()),
					IndexMetadata = indexMetadata
				};

				var result = new CombinedIndexingResult()
				{
					ObjectIdentity = objectInfo.ObjectInfo.ObjVer.ToIdentity(),
					Object = indexObject
				};

				results.Add(result);
			}

			// Update the timestamp for this batch.
			if (results.Count > 0)
				results.Last().Object.IndexMetadata.VersionForIX = afterBatch;

			// An empty input gives an empty list, and no timestamp is set.
			return results;
		}

		/// <summary>
		/// Removed objects carry no data or properties; each entry holds only the original id, the
		/// destroyed flag and the sentinel version.
		/// </summary>
		protected override IReadOnlyList<CombinedIndexingResult> ConvertToRemovedIndexerResults(IReadOnlyList<ConnectorCallResult> removedObjects, Common.Types.LogicalTimestamp afterBatch, CombinedIndexingParameters customParameters)
		{
			var notUsed = Common.Types.LogicalTimestamp.Ignored();
			var results = new List<CombinedIndexingResult>();

			foreach (var removedObject in removedObjects)
			{
				var indexMetadata = new Common.Types.ObjectIndexMetadata()
				{
					VersionForIX = notUsed,
				};

				var indexObject = new Common.Types.ObjectDataForIX()
				{
					PrimaryId = removedObject.OriginalObjVer,
					Destroyed = true,
					IndexMetadata = indexMetadata
				};

				var result = new CombinedIndexingResult()
				{
					ObjectIdentity = removedObject.OriginalObjectVersionIdentity,
					Object = indexObject
				};

				results.Add(result);
			}

			// Update the timestamp for this batch.
			if (results.Count > 0)
				results.Last().Object.IndexMetadata.VersionForIX = afterBatch;

			return results;
		}

		/// <summary>
		/// Removes repeated identities in place, keeping the first occurrence and warning for each
		/// later one; for identities A, B, A the entry at index 2 is dropped, leaving A, B.
		/// </summary>
		protected override void VerifyBatch(IList<CombinedIndexingResult> results)
		{
			var alreadyHad = new HashSet<Extensibility.ExternalRepositories.Identity>();
			for (int i = 0; i < results.Count;) {
				var result = results[i];
				if (alreadyHad.Contains(result.ObjectIdentity))
				{
					Host.ApplicationHost.ErrorReporter.ReportWarning(
						RepositoryConnectionId,
						$"Crawler of the vault \"{Host.GetVaultGuid()}\" returned a duplicate " +
						$"of the object: {result.ObjectIdentity}.");
					// The index is not advanced here because the next entry shifts into position
					// i.
					results.RemoveAt(i);
				}
				else
				{
					i++;
					alreadyHad.Add(result.ObjectIdentity);
				}
			}
		}

		protected override Common.Types.ObjID GetObjId(CombinedIndexingResult result)
		{
			return result.Object.PrimaryId;
		}
	}
}
