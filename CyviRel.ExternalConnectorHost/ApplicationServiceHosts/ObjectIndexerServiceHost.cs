using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Internal.ComInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.ApplicationServiceHosts
{
    /// <summary>
    /// Indexer service host for extensibility.
    /// </summary>
    [ComInterface(Name = "IMFIndexerServiceHost",
        Guid = "UUID_STRING_IMFIndexerServiceHost")]
    public sealed class ObjectIndexerServiceHost : IServiceHost, IDisposable
    {
        /// <summary>
        /// Create host id string from guid and plugin id
        /// </summary>
        /// <param name="applicationGuid"></param>
        /// <param name="indexerIdPublic"></param>
        /// <returns></returns>
        internal static string GetCyviRelIndexerId(Guid applicationGuid, string indexerIdPublic)
        {
            // The server-side id combines the application guid in "N" format (32 hex digits, no
            // dashes) with the plugin's own indexer id, e.g. guid 1234…cdef and indexer "main"
            // give "1234…cdef-main". Two applications may therefore reuse the same indexer id
            // without clashing.
            return applicationGuid.ToString("N") + "-" + indexerIdPublic;
        }

        /// <summary>
        /// Each entry pairs an application context with its indexer service handle. Ids are rebuilt
        /// from this pair on every lookup, so nothing is cached between calls.
        /// </summary>
        private List<Tuple<IApplicationContext, RemoteHandle<IObjectIndexerService>>>
            services = new List<Tuple<IApplicationContext, RemoteHandle<IObjectIndexerService>>>();
        private ApplicationHost applicationHost;

        /// <summary>
        /// Creates a new object.
        /// </summary>
        public ObjectIndexerServiceHost(ApplicationHost applicationHost)
        {
            this.applicationHost = applicationHost;
        }

        private IServerVaultDataAccess serverVaultDataAccess;

        /// <summary>
        /// Starts the host.
        /// </summary>
        public void Start
        (
            IServerVaultDataAccess serverVaultDataAccess,
            IEnumerable<Tuple<VaultApplicationInfo, RemoteHandle<Extensibility.Applications.IService>>> serviceHandles
        )
        {
            // Kept for reporting destroy-notification failures. It stays null until Start runs.
            this.serverVaultDataAccess = serverVaultDataAccess;
            // We'll need to track the service instance (appdomain) and application context.
            foreach( var tupl in serviceHandles )
            {
                // Only applications whose service implements IObjectIndexerService are kept. Every
                // other service is skipped silently.
                var service = tupl.Item2.Value as IObjectIndexerService;
                if( null != service )
                {
                    // Store both the plugin info and the service instance.
                    services.Add( Tuple.Create
                    (
                        (IApplicationContext)tupl.Item1,
                        RemoteHandle.Wrap( service, tupl.Item2.RemoteDomain )
                    ) );
                }
            }
        }

        /// <summary>
        /// Returns the defined indexer configurations.
        /// </summary>
        /// <returns>Returns the configurations.</returns>
        [ComInterfaceMember]
        public Common.Types.AuxObjectIndexerSettingsCollection GetObjectIndexerConfigurations()
        {
            var result = new Common.Types.AuxObjectIndexerSettingsCollection();

            // The read lock keeps the application set from changing while indexers are enumerated.
            // Lookups below take the same lock.
            using( this.applicationHost.ApplicationLock.Read() )
            {
                // Loop over the indexers.
                foreach( var info in this.services )
                {
                    foreach( var indexer in info.Item2.Value.ObjectIndexers )
                    {
                        var indexerConfiguration = indexer.Configuration;

                        // Every flag is copied from the plugin configuration except
                        // ReindexAfterObjectsChanged, IndexCheckedOutObjects and
                        // ReindexFileChangesOnly, which are fixed here and ignore whatever the
                        // plugin sets.
                        Common.Types.AuxObjectIndexerSettings
                            newConfiguration = new Common.Types.AuxObjectIndexerSettings
                            {
                                IndexerId = GetCyviRelIndexerId( info.Item1.Guid, indexer.Id ),
                                IndexDocumentVault = indexerConfiguration.IndexDocumentVault,
                                ExternalRepositoryPaths = ConvertToFolderCollection( indexerConfiguration.ExternalRepositoryFolders ),
                                ExternalRepositoryPathsToExclude = ConvertToFolderCollection( indexerConfiguration.ExternalRepositoryFoldersToExclude ),
                                ObjectTypeFilter = new Common.Types.IntegerCollection( indexerConfiguration.ObjectTypeFilter ),
                                IndexObjectsWithNoFiles = indexerConfiguration.IndexObjectsWithNoFiles,
                                IndexUnmanagedObjects = indexerConfiguration.IndexUnmanagedObjects,
                                IndexManagedObjects = indexerConfiguration.IndexManagedObjects,
                                ReindexAfterObjectsChanged = true, // This not in use anymore because it should be always true
                                ReindexAfterObjectDestroyed = indexerConfiguration.ReindexAfterObjectDestroyed,
                                IndexCheckedOutObjects = false, // Not in use anymore because it's the same value as ReindexFileChangesOnly
                                IndexAllVersions = indexerConfiguration.IndexAllVersions,
                                ReindexFileChangesOnly = false, // Not in use anymore
                                RequiredFileExtensions = new Common.Types.WrappedStringCollection( indexerConfiguration.RequiredFileExtensions ),
                                IgnoredFileExtensions = new Common.Types.WrappedStringCollection( indexerConfiguration.IgnoredFileExtensions ),
                                QuickReindexIntervalInHours = indexerConfiguration.QuickReindexIntervalInHours,
                                FullReindexIntervalInHours = indexerConfiguration.FullReindexIntervalInHours
                            };

                        result.Add( newConfiguration );
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Request index objects.
        /// </summary>
        /// <param name="objectIndexerIdToNotify">Id of the plugin object indexer to notify</param>
        /// <param name="vault">Vault connection of the updated object.</param>
        /// <param name="objectVersionWithProperties">Version of the changed object.</param>
        [ComInterfaceMember]
        public void IndexObjects(string objectIndexerIdToNotify, [ComInterfaceParameter(CliTypeName = "CMF_VaultConnectionInfo")] CyviRelAPI.Vault vault, [ComInterfaceParameter(CliTypeName = "CMF_ObjectVersionExWP", IsArray = true, CliToManagedMethod = "ToManaged_OVPs( vault, ulObjectVersionWithProperties, parrObjectVersionWithProperties )")] CyviRelAPI.ObjectVersionAndPropertiesOfMultipleObjects objectVersionWithProperties)
        {
            IOperationContext context =
                new OperationContext()
                {
                    TransactionVault = null
                };
            try
            {
                // Lookup failure and indexer failure both land in the catch below. If the id is
                // unknown, GetApplicationNameById throws the same ArgumentException again inside
                // the catch, so that exception leaves this method instead of being reported.
                this.GetIndexerById( objectIndexerIdToNotify ).IndexObjects( context, objectVersionWithProperties );
            }
            catch( Exception ex )
            {
                // Errors are attributed to the owning application's name rather than to the
                // indexer id.
                this.applicationHost.ErrorReporter.ReportError( GetApplicationNameById( objectIndexerIdToNotify ), ex );
            }
        }

        /// <summary>
        /// Request index destroyed objects.
        /// </summary>
        /// <param name="objectIndexerIdToNotify">Id of the plugin object indexer to notify</param>
        /// <param name="vault">Vault connection of the updated object.</param>
        /// <param name="objectIds">Ids of the objects which are destroyed.</param>
        [ComInterfaceMember]
        public void IndexDestroyedObjects(string objectIndexerIdToNotify, [ComInterfaceParameter(CliTypeName = "CMF_VaultConnectionInfo")] CyviRelAPI.Vault vault, [ComInterfaceParameter(CliTypeName = "CMF_ObjID", IsArray = true)] CyviRelAPI.ObjIDs objectIds)
        {
            IOperationContext context =
                new OperationContext()
                {
                    TransactionVault = null
                };
            try
            {
                // Lookup and indexing errors are both caught and reported below. An unknown id
                // makes the name lookup in the catch throw as well.
                this.GetIndexerById( objectIndexerIdToNotify ).IndexDestroyedObjects( context, objectIds );
            }
            catch( Exception ex )
            {
                // Destroy-notification failures go through the vault data access rather than the
                // host's error reporter used by IndexObjects.
                this.serverVaultDataAccess.ReportException( GetApplicationNameById( objectIndexerIdToNotify ), ex, false );
            }
        }

        /// <summary>
        /// The search is linear over every indexer of every application and returns the first match
        /// on the composed id. If two indexers in one application share an id, the later one is
        /// never reached.
        /// </summary>
        private IObjectIndexer GetIndexerById( string indexerId )
        {
            using( this.applicationHost.ApplicationLock.Read() )
            {
                // Loop over the application context services
                foreach( var service in this.services )
                {
                    // Loop over the indexers.
                    foreach( var indexer in service.Item2.Value.ObjectIndexers )
                    {
                        if( GetCyviRelIndexerId( service.Item1.Guid, indexer.Id ) == indexerId )
                            return indexer;
                    }
                }
            }

            // This is reached for null, empty or unknown ids, and also when no services have been
            // registered.
            throw new ArgumentException( "Invalid indexer id" );
        }

        /// <summary>
        /// Uses the same matching rule as GetIndexerById, so the name always belongs to the indexer
        /// that would be called.
        /// </summary>
        private string GetApplicationNameById( string indexerId )
        {
            using( this.applicationHost.ApplicationLock.Read() )
            {
                // Loop over the application context services
                foreach( var service in this.services )
                {
                    // Loop over the indexers.
                    foreach( var indexer in service.Item2.Value.ObjectIndexers )
                    {
                        if( GetCyviRelIndexerId( service.Item1.Guid, indexer.Id ) == indexerId )
                            return service.Item1.Name;
                    }
                }
            }

            throw new ArgumentException( "Invalid indexer id" );
        }

        /// <summary>
        /// Convert ExternalRepositories.FolderInExternalRepository collection to Common.Types.FolderCollection.
        /// </summary>
        /// <param name="foldersInExternalRepository">FolderInExternalRepository collection.</param>
        private Common.Types.FolderCollection ConvertToFolderCollection( IEnumerable<FolderInExternalRepository> foldersInExternalRepository )
        {
            var _folderCollection = new Common.Types.FolderCollection();

            // An empty sequence yields an empty collection. A null sequence throws here.
            foreach( FolderInExternalRepository _folder in foldersInExternalRepository )
            {
                Common.Types.Folder _newFolder = new Common.Types.Folder();
                // Only the repository id and folder id strings are carried over. Any other folder
                // data is dropped.
                _newFolder.SetExternalRepositoryID(
                    new Common.Types.ExternalRepositoryID( _folder.ExternalRepositoryId.Id, _folder.FolderId.Id ) );

                _folderCollection.Add( _newFolder );
            }

            return _folderCollection;
        }

        /// <summary>
        /// Notifies the host that it will be stopped soon; no critical tasks should be initiated after this has been called.
        /// </summary>
        public void PrepareToStop()
        {
        }

        /// <summary>
        /// Stops the host.
        /// </summary>
        /// <param name="permanentVault">A vault connection that's open for a long time. This instance survives X-Change rounds (unlike vault connections that originate from X-Change tasks).</param>
        public void Stop( CyviRelAPI.Vault permanentVault )
        {
        }

        #region -- IDisposable Support --

        private bool disposedValue = false;

        private void Dispose( bool disposing )
        {
            if( !disposedValue )
            {
                // No resources are owned here, so disposing only sets the flag. Repeat calls are
                // no-ops.
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose( bool disposing ) above.
            Dispose( true );
        }

        #endregion
    }
}
