using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Holds information needed when an object should be indexed into CyviRel. 
    /// </summary>
    public class MappedObjectInfoAndProperties
    {
        /// <summary>
        /// Original response to object data query.
        /// </summary>
        public ObjectVersionDataResponse Response { get; private set; }

        /// <summary>
        /// Class type of the object.
        /// </summary>
        public int ObjectType { get; set; }

        /// <summary>
        /// Original identity of the object as provided by the connector.
        /// </summary>
        public Identity OriginalIdentity { get; set; }

        /// <summary>
        /// Current identity of the object (possibly the same as original identity).
        /// </summary>
        public Identity CurrentIdentity { get; set; }

        /// <summary>
        /// Information about the external object used in CyviRel to handle adding,
        /// updating and removing the object in CyviRel.
        /// </summary>
        public SearchResultsItem ObjectInfo { get; set; }

        /// <summary>
        /// CyviRel properties of an external object
        /// </summary>
        public PropertyValueCollection Properties { get; set; }

        /// <summary>
        /// CyviRel object id for an external object.
        /// </summary>
        public ObjID ObjID => ObjectInfo.ObjID;

        /// <summary>
        /// CyviRel external repository id for an external object.
        /// </summary>
        public ExternalRepositoryID ExternalRepositoryID => ObjectInfo.ExternalRepositoryID;

        /// <summary>
        /// Acl for an object.
        /// </summary>
        public AccessControlList Acl { get; set; }

        /// <summary>
        /// Time used to decide whether the object changed since the previous crawl started.
        /// </summary>
        public DateTime LastModifiedDateForIndexing { get; set; }

        public MappedObjectInfoAndProperties(
            int objectType
            , Identity originalIdentity
            , Identity currentIdentity
            , SearchResultsItem objectInfo
            , PropertyValueCollection properties
            , AccessControlList acl
            , DateTime lastModifiedDateForIndexing
            , ObjectVersionDataResponse response)
        {
            ObjectType = objectType;
            OriginalIdentity = originalIdentity;
            CurrentIdentity = currentIdentity;
            ObjectInfo = objectInfo;
            Properties = properties;
            Acl = acl;
            LastModifiedDateForIndexing = lastModifiedDateForIndexing;
            Response = response;
        }

        /// <summary>
        /// Returns the original identity, not the current one, together with the object type and
        /// properties.
        /// </summary>
        public Tuple<int, Identity, PropertyValueCollection> GetAsPropertyValueTuple()
        {
            return new Tuple<int, Identity, PropertyValueCollection>(
                ObjectType, OriginalIdentity, Properties);
        }
    }
}
