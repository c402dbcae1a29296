namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// This is a single instance, it can be shared across the repositories (since it's immutable)
    /// </summary>
    public static class EmptyCollections
    {
        /// <summary>
        /// Shared by every caller, so no caller may add items to it.
        /// </summary>
        public static readonly CyviRel.Extensibility.Authentication.AuthenticationInfoCollection AuthenticationInfo =
            new CyviRel.Extensibility.Authentication.AuthenticationInfoCollection();
    }
}
