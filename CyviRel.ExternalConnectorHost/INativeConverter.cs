namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Converter for server-related legacy API objects, implemented by the server and handed to
    /// the repository connector host at start.
    /// </summary>
    public interface INativeConverter
    {
    }
}
