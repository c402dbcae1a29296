using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A connection's declaration with its object types and properties mapped onto the vault's.
    /// </summary>
    public class MappedRepositoryConnectorDeclaration
    {
        public MappedRepositoryConnectorDeclaration(RemoteHandle<RepositoryConnectorDeclaration> declaration)
        {
            throw new NotImplementedException("Mapping repository types and properties onto the vault: issue 12.");
        }

        /// <summary>
        /// Gets the vault object types by the repository's type name.
        /// </summary>
        public IReadOnlyDictionary<string, MappedObjectType> ObjectTypeNameMap { get; }

        /// <summary>
        /// Gets the vault object type ids by the repository's type name.
        /// </summary>
        public IReadOnlyDictionary<string, int> Types { get; }

        /// <summary>
        /// Gets the vault property definition ids by the repository's property name.
        /// </summary>
        public IReadOnlyDictionary<string, int> Properties { get; }

        /// <summary>
        /// A vault object type that a repository type is mapped onto.
        /// </summary>
        public class MappedObjectType
        {
            public int ObjectTypeId { get; set; }
        }
    }
}
