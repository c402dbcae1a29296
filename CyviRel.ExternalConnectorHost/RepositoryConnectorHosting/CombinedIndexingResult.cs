/*
 * Indexing result that also carries the object data for the index.
 */
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class CombinedIndexingResult : IndexingResult
	{
		public Common.Types.ObjectDataForIX Object { get; set; }
	}
}
