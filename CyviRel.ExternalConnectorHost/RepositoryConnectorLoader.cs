/*
 * Declares a public class that has no members, so it carries no state or behavior.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost
{
    public class RepositoryConnectorLoader
    {
    }
}
