// Stand-in for CyviRel.Extensibility.Hosting: the request builders with which the host asks connectors for data.
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.Hosting.ExternalRepositories
{
    /// <summary>
    /// Asks a session for object data. The stand-in's connectors give every part they have, so
    /// these requests keep nothing of what they are built with.
    /// </summary>
    [Serializable]
    public class HostObjectVersionDataRequest : ObjectVersionDataRequest
    {
        public HostObjectVersionDataRequest(
            RepositoryConnectorDeclaration declaration,
            IReadOnlyDictionary<string, int> objectTypes,
            IReadOnlyDictionary<string, int> propertyDefs)
        {
        }

        public HostObjectVersionDataRequest SetIndexingInfoRequest(RequestPartUsage usage)
        {
            return this;
        }

        public HostObjectVersionDataRequest SetObjectInfoRequest(RequestPartUsage usage)
        {
            return this;
        }
    }

    [Serializable]
    public class HostFolderDataRequest : FolderDataRequest
    {
        public HostFolderDataRequest(RepositoryConnectorDeclaration declaration)
        {
        }

        public HostFolderDataRequest SetFolderInfoRequest(RequestPartUsage usage)
        {
            return this;
        }

        public HostFolderDataRequest SetObjectDataRequest(RequestPartUsage usage, HostObjectVersionDataRequest objectRequest)
        {
            return this;
        }
    }

    [Serializable]
    public class HostFolderContentsRequest : FolderContentsRequest
    {
        public HostFolderContentsRequest(RepositoryConnectorDeclaration declaration)
        {
        }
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
            return this;
        }

        public HostUserDataRequest SetGroupMemberships(RequestPartUsage usage)
        {
            return this;
        }
    }
}
