using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The outcome of a connector call for one object: the version the call was about, the
    /// version current after it, and the error if it failed.
    /// </summary>
    public class ConnectorCallResult
    {
        public ConnectorCallResult(
            ObjID originalObjVer,
            ObjectVersionIdentity originalObjectVersionIdentity,
            ObjectVersionIdentity currentObjectVersionIdentity,
            bool successful,
            ErrorInfo error)
        {
            this.OriginalObjVer = originalObjVer;
            this.OriginalObjectVersionIdentity = originalObjectVersionIdentity;
            this.CurrentObjectVersionIdentity = currentObjectVersionIdentity;
            this.Successful = successful;
            this.Error = error;
        }

        /// <summary>
        /// Creates the result of a visibility check.
        /// </summary>
        /// <param name="context">The context the check was made in.</param>
        /// <param name="response">The response of the check.</param>
        public static ConnectorCallResult ConstructFrom(RepositoryConnectorContext context, VersionVisibilityCheckResponse response)
        {
            var original = response.RequestedIdentity;
            return new ConnectorCallResult(
                original.ToObjId(context.MappedDeclaration, context.ConnectionId),
                original,
                response.LatestVisibleVersion,
                response.Successful,
                response.Error);
        }

        /// <summary>
        /// Gets the vault's id of the object the call was about.
        /// </summary>
        public ObjID OriginalObjVer { get; }

        /// <summary>
        /// Gets the version the call was about; null for an object that the call found new.
        /// </summary>
        public ObjectVersionIdentity OriginalObjectVersionIdentity { get; }

        /// <summary>
        /// Gets the version current after the call; null for an object that is gone.
        /// </summary>
        public ObjectVersionIdentity CurrentObjectVersionIdentity { get; }

        /// <summary>
        /// Gets whether the object got another identity, not only another version.
        /// </summary>
        public bool HasIdentityChanged =>
            this.OriginalObjectVersionIdentity != null
            && this.CurrentObjectVersionIdentity != null
            && this.OriginalObjectVersionIdentity.Id != this.CurrentObjectVersionIdentity.Id;

        /// <summary>
        /// Gets whether the call succeeded for the object.
        /// </summary>
        public bool Successful { get; }

        /// <summary>
        /// Gets the error; null on success.
        /// </summary>
        public ErrorInfo Error { get; }
    }
}
