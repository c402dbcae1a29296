// Stand-in for CyviRel.Extensibility.Hosting: the request builders with which the host asks connectors for data.
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.Hosting.ExternalRepositories
{
    /// <summary>
    /// Asks a session for object data; the vault's object types and properties that the
    /// connection's are mapped onto go with the request.
    /// </summary>
    [Serializable]
    public class HostObjectVersionDataRequest : ObjectVersionDataRequest
    {
        public HostObjectVersionDataRequest(
            RepositoryConnectorDeclaration declaration,
            IReadOnlyDictionary<string, int> objectTypes,
            IReadOnlyDictionary<string, int> propertyDefs)
        {
            this.Declaration = declaration;
            this.ObjectTypes = objectTypes;
            this.PropertyDefs = propertyDefs;
        }

        public RepositoryConnectorDeclaration Declaration { get; }

        /// <summary>
        /// Vault object type ids by the repository's type name.
        /// </summary>
        public IReadOnlyDictionary<string, int> ObjectTypes { get; }

        /// <summary>
        /// Vault property definition ids by the repository's property name.
        /// </summary>
        public IReadOnlyDictionary<string, int> PropertyDefs { get; }

        public HostObjectVersionDataRequest SetIndexingInfoRequest(RequestPartUsage usage)
        {
            this.IndexingInfoUsage = usage;
            return this;
        }

        public HostObjectVersionDataRequest SetObjectInfoRequest(RequestPartUsage usage)
        {
            this.ObjectInfoUsage = usage;
            return this;
        }
    }

    [Serializable]
    public class HostFolderDataRequest : FolderDataRequest
    {
        public HostFolderDataRequest(RepositoryConnectorDeclaration declaration)
        {
            this.Declaration = declaration;
        }

        public RepositoryConnectorDeclaration Declaration { get; }

        public HostFolderDataRequest SetFolderInfoRequest(RequestPartUsage usage)
        {
            this.FolderInfoUsage = usage;
            return this;
        }

        /// <summary>
        /// Also asks for the object data of each folder, with the given object request.
        /// </summary>
        public HostFolderDataRequest SetObjectDataRequest(RequestPartUsage usage, HostObjectVersionDataRequest objectRequest)
        {
            this.ObjectDataUsage = usage;
            this.ObjectDataRequest = objectRequest;
            return this;
        }
    }

    [Serializable]
    public class HostFolderContentsRequest : FolderContentsRequest
    {
        public HostFolderContentsRequest(RepositoryConnectorDeclaration declaration)
        {
            this.Declaration = declaration;
        }

        public RepositoryConnectorDeclaration Declaration { get; }
    }

    /// <summary>
    /// What the host knows about a repository session.
    /// </summary>
    [Serializable]
    public class HostRepositorySessionInformation
    {
    }
}

namespace CyviRel.Extensibility.Hosting.Common
{
    [Serializable]
    public class HostUserDataRequest : UserDataRequest
    {
        public HostUserDataRequest SetUserInfo(RequestPartUsage usage)
        {
            this.UserInfoUsage = usage;
            return this;
        }

        public HostUserDataRequest SetGroupMemberships(RequestPartUsage usage)
        {
            this.GroupMembershipsUsage = usage;
            return this;
        }
    }
}
