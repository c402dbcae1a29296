using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A connection's declaration with its object types and properties mapped onto the vault's, as
    /// the declaration names them.
    /// </summary>
    public class MappedRepositoryConnectorDeclaration
    {
        public MappedRepositoryConnectorDeclaration(RemoteHandle<RepositoryConnectorDeclaration> declaration)
        {
            RepositoryConnectorDeclaration value = declaration.Value;
            this.ObjectTypeNameMap = value.ObjectTypes.ToDictionary(t => t.Name, t => new MappedObjectType { ObjectTypeId = t.ObjectTypeId });
            this.Types = value.ObjectTypes.ToDictionary(t => t.Name, t => t.ObjectTypeId);
            this.Properties = value.Properties.ToDictionary(p => p.Name, p => p.PropertyDefId);
            this.ObjectType = value.ObjectTypes.Select(t => t.ObjectTypeId).FirstOrDefault();
        }

        /// <summary>
        /// Gets the vault object type in the ids of the connection's objects: that of the first
        /// declared type (0 without any), so that an id made from an identity alone, e.g. of a
        /// removed object, is the same as the one made from the object's data.
        /// </summary>
        public int ObjectType { get; }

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
