using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Conversions between the server's and the connectors' identities and index entries.
    /// </summary>
    public static class IndexingExtensionMethods
    {
        /// <summary>
        /// Gets the connector's identity of an external object version.
        /// </summary>
        public static ObjectVersionIdentity ToIdentity(this ObjVer objVer)
        {
            string version = objVer.Version.VersionSpecifier == ObjVerVersionType.Latest ? null : objVer.Version.RepositoryObjectVersionId;
            return new ObjectVersionIdentity(objVer.RepositoryItemId, version, objVer.Version.SortKey);
        }

        /// <summary>
        /// Gets the vault's id of an external object.
        /// </summary>
        public static ObjID ToObjId(this ObjectVersionIdentity identity, MappedRepositoryConnectorDeclaration mappedDeclaration, string connectionId)
        {
            return new ObjID { Type = mappedDeclaration.ObjectType, RepositoryConnectionId = connectionId, RepositoryItemId = identity.Id };
        }

        /// <summary>
        /// Gets the file data index entries of an object read from its connector, one per file.
        /// </summary>
        public static IEnumerable<FileInfoForFIX> GetAsFileInfoForFix(this MappedObjectInfoAndProperties objectData, bool destroyed, LogicalTimestamp logicalVersion, bool includeAllFileIds, DateTime lastModifiedForIndexing)
        {
            return objectData.ObjectInfo.GetAsFileInfoForFix(destroyed, logicalVersion, includeAllFileIds, lastModifiedForIndexing);
        }

        /// <summary>
        /// Gets the file data index entries of an object version as the server has it, one per file.
        /// </summary>
        public static IEnumerable<FileInfoForFIX> GetAsFileInfoForFIX(this ObjectVersionEx objectVersion, bool destroyed, LogicalTimestamp logicalVersion, bool includeAllFileIds)
        {
            return objectVersion.GetAsFileInfoForFix(destroyed, logicalVersion, includeAllFileIds, default(DateTime));
        }

        private static IEnumerable<FileInfoForFIX> GetAsFileInfoForFix(this ObjectVersionEx objectVersion, bool destroyed, LogicalTimestamp logicalVersion, bool includeAllFileIds, DateTime lastModifiedForIndexing)
        {
            var allFileIds = includeAllFileIds ? new FileIdCollection(objectVersion.Files.Select(f => f.FileVersion.FileId).ToList()) : null;
            return objectVersion.Files.Select(file => new FileInfoForFIX
            {
                ObjFileVersion = new ObjFileVer { ObjId = objectVersion.ObjID, FileVer = file.FileVersion },
                ObjectData = objectVersion,
                LogicalVersion = logicalVersion,
                Destroyed = destroyed,
                LastModifiedForIndexing = lastModifiedForIndexing,
                AllFileIds = allFileIds
            }).ToList();
        }
    }
}
