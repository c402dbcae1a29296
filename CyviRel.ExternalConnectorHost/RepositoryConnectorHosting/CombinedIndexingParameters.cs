/*
 * Indexer parameters that add the last processed object id, with equality over the requested
 * objects and that id, where two null ids count as equal.
 */
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class CombinedIndexingParameters : IndexerParameterBase
	{
		public Common.Types.ObjID LastObjectId { get; set; }

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			var other = obj as CombinedIndexingParameters;
			if (other == null)
				return false;

			if (RequestedObjects != other.RequestedObjects)
				return false;

			if (LastObjectId == null != (other.LastObjectId == null))
				return false;

			if (LastObjectId != null && !LastObjectId.Equals(other.LastObjectId))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// A null id contributes zero to the hash.
			return base.GetHashCode() * 23
				+ (LastObjectId?.GetHashCode() ?? 0);
		}
	}
}
