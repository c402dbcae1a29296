namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Whether a login comes explicitly from the repository authentication dialog, so that no
    /// other authentication is tried first.
    /// </summary>
    public enum ExplicitLogin
    {
        No = 0,
        Yes = 1
    }
}
