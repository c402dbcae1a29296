using CyviRel.Extensibility.ExternalRepositories;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Folder crawler options of an auxiliary indexer, from its reindexing intervals: modified
    /// objects are looked for at the quick interval, all objects at the full interval.
    /// </summary>
    [Serializable]
    public class AuxiliaryCrawlerOptions : FolderCrawlerOptions
    {
        public AuxiliaryCrawlerOptions(int quickReindexIntervalInHours, int fullReindexIntervalInHours, bool indexFolderObjects)
        {
            this.RefreshPeriodInHours = quickReindexIntervalInHours;
            this.NewObjectCheckPeriodInHours = fullReindexIntervalInHours;
            this.IndexObjectDataAssociatedWithFolders = indexFolderObjects;
        }
    }
}
