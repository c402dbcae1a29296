using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// One of the partitions that the objects of a repository are split into for parallel
    /// indexers. Each object falls into exactly one partition, by its id.
    /// </summary>
    public class IndexerPartition : IEquatable<IndexerPartition>
    {
        /// <summary>
        /// The only partition of an indexer that is not partitioned.
        /// </summary>
        public static readonly IndexerPartition Single = new IndexerPartition(0, 1);

        /// <summary>
        /// Creates the partition a server request names.
        /// </summary>
        public IndexerPartition(Common.Types.IndexerPartition partition)
            : this(partition.PartitionId, partition.PartitioningRule.PartitionCount)
        {
        }

        public IndexerPartition(uint partitionId, uint partitionCount)
        {
            if (partitionCount == 0 || partitionId >= partitionCount)
            {
                throw new ArgumentOutOfRangeException(nameof(partitionId), $"Partition {partitionId} of {partitionCount}.");
            }
            this.PartitionId = partitionId;
            this.PartitionCount = partitionCount;
        }

        public uint PartitionId { get; }

        public uint PartitionCount { get; }

        /// <summary>
        /// Keeps the objects that belong to this partition.
        /// </summary>
        public IEnumerable<ObjectVersionIdentity> Accept(IEnumerable<ObjectVersionIdentity> objects)
        {
            return objects.Where(o => this.Contains(o.Id));
        }

        /// <summary>
        /// Keeps the call results whose objects belong to this partition.
        /// </summary>
        public IEnumerable<ConnectorCallResult> Accept(IEnumerable<ConnectorCallResult> results)
        {
            return results.Where(r => this.Contains((r.OriginalObjectVersionIdentity ?? r.CurrentObjectVersionIdentity).Id));
        }

        public bool Equals(IndexerPartition other)
        {
            return other != null && other.PartitionId == this.PartitionId && other.PartitionCount == this.PartitionCount;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as IndexerPartition);
        }

        public override int GetHashCode()
        {
            return unchecked((int)(this.PartitionId * 397 ^ this.PartitionCount));
        }

        /// <summary>
        /// Places an object id by a hash that is the same in every process (FNV-1a), so that an
        /// object stays in its partition across restarts.
        /// </summary>
        private bool Contains(string objectId)
        {
            if (this.PartitionCount == 1)
            {
                return true;
            }
            uint hash = 2166136261;
            foreach (char c in objectId ?? "")
            {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return hash % this.PartitionCount == this.PartitionId;
        }
    }
}
