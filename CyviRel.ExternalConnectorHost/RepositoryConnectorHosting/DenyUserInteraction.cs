namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Whether user interaction is denied, e.g. after an authentication failure in a previous round.
    /// </summary>
    public enum DenyUserInteraction
    {
        No = 0,
        Yes = 1
    }
}
