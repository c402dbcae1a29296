using CyviRel.Common;
using CyviRel.Common.Definitions;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    public class ApplicationHost
    : MarshalByRefObject
    , IServiceHosts
    , IRemoteDomainMap
    {
        private INativeConverter nativeConverter;

        private Vault permanentVault;

        private List<IServiceHost> serviceHosts = new List<IServiceHost>();

        private List<RunningApplicationInfo> applicationInfos = new List<RunningApplicationInfo>();

        /// <summary>
        /// Gets a lock that can be used to cooperate between threads when accessing the web application itself.
        /// </summary>
        public ReaderWriterLockSlim ApplicationLock { get; private set; } = new ReaderWriterLockSlim();

        /// <summary>
        /// Gets the first service host matching the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the host to get.</typeparam>
        /// <returns>The first host, that can be cast into <typeparamref name="T"/>; or <c>null</c> if no such host has been created.</returns>
        public T GetServiceHost<T>() where T : class, IServiceHost
        {
            // Returns the first host assignable to T, so a derived host type also matches a
            // request for its base type.
            return this.serviceHosts.FirstOrDefault(p => p as T != null) as T;
        }

        /// <summary>
        /// Gets the intelligence services host; or <c>null</c> if there are no intelligence services available.
        /// </summary>
        public IntelligenceServiceHost IntelligenceServiceHost
        {
            get { return this.GetServiceHost<IntelligenceServiceHost>(); }
        }

        /// <summary>
        /// Gets the repository connector host; or <c>null</c> if there are no repository connectors available.
        /// </summary>
        public RepositoryConnectorHost RepositoryConnectorHost
        {
            get { return this.GetServiceHost<RepositoryConnectorHost>(); }
        }

        /// <summary>
        /// Gets the interface used to access vault data from the server.
        /// </summary>
        public IServerVaultDataAccess ServerVaultDataAccess { get; private set; }

        /// <summary>
        /// Gets the application instances (within their application domains).
        /// </summary>
        public IEnumerable<RemoteHandle<IApplication>> Applications
        {
            get
            {
                // Evaluated lazily over the live list, so enumerating it outside ApplicationLock
                // can see concurrent changes.
                return this.applicationInfos.Select(info => info.Instance);
            }
        }

        /// <summary>
        /// Gets the error reporter (to add errors, issues, or warnings).
        /// </summary>
        public ProviderErrorReporting ErrorReporter { get; private set; }

        /// <summary>
        /// Called when the application host is started.
        /// </summary>
        /// <param name="permanentVault">The permanent login of the service.</param>
        /// <param name="systemUsers">The users used when the system invokes functionalities, e.g. when a WebSocket request is received.</param>
        /// <param name="serverVaultDataAccess">Interface to access the vault data from the server.</param>
        /// <param name="nativeConverter">Converter for server-related legacy API objects.</param>
        public void Start(
            Vault permanentVault,
            IEnumerable<CallInformation> systemUsers,
            IServerVaultDataAccess serverVaultDataAccess,
            INativeConverter nativeConverter)
        {
            using (this.ApplicationLock.Write())
            {
                this.ServerVaultDataAccess = serverVaultDataAccess;
                this.permanentVault = permanentVault;
                this.nativeConverter = nativeConverter;
                // Needs a non-null permanentVault, because its name and GUID are read here.
                this.ErrorReporter = new ProviderErrorReporting(permanentVault.Name, permanentVault.GetGUID(), serverVaultDataAccess);
                // System contexts are set once at start, and each application domain later
                // receives CallContext.SystemUsers during initialization.
                CallContext.InitializeSystemContexts(systemUsers, this.ServerVaultDataAccess);
            }
        }

        /// <summary>
        /// Lets the service hosts prepare for stopping.
        /// </summary>
        public void PrepareToStop()
        {
            using (this.ApplicationLock.Write())
            {
                // Let the service hosts prepare for stopping.
                if (this.IntelligenceServiceHost != null)
                {
                    this.IntelligenceServiceHost.PrepareToStop();
                }
                if (this.RepositoryConnectorHost != null)
                {
                    this.RepositoryConnectorHost.PrepareToStop();
                }
            }
        }

        /// <summary>
        /// Called when the vault is being unloaded.
        /// </summary>
        public void Stop()
        {
            using (this.ApplicationLock.Write())
            {
                // Stop the service hosts:
                this.StopServiceHostsNts(this.permanentVault);

                // Dispose the service hosts.
                foreach (var iterServiceHost in this.serviceHosts)
                {
                    iterServiceHost.Dispose();
                }

                // Clear service hosts list.
                this.serviceHosts.Clear();

                // Release the vault here (that is, the permanent login).
                if (this.permanentVault is MarshalByRefObject)
                {
                    Marshal.ReleaseComObject(this.permanentVault);
                }

                this.permanentVault = null;
                this.ServerVaultDataAccess = null;
            }
        }

        /// <summary>
        /// Initializes the given applications.
        /// </summary>
        /// <param name="applicationsToInitialize">A list of applications to initialize.</param>
        /// <param name="systemAdminVault">The system admin vault to be used for the transactions.</param>
        public void InitializeApplications(List<VaultApplicationInfo> applicationsToInitialize, Vault systemAdminVault)
        {
            var assembliesToLoadFirst = new[]
            {
                typeof(IApplication).Assembly.GetName(),
                typeof(HostRepositorySessionInformation).Assembly.GetName()
            };

            // Changes to the application model: add long write timeout.
            using (this.ApplicationLock.Write(25000))
            {
                foreach (var applicationToInitialize in applicationsToInitialize)
                {
                    // The application's domain; one created here is unloaded again when the
                    // application fails to initialize.
                    AppDomain appDomain = AppDomain.CurrentDomain;
                    try
                    {
                        // Add the given information.
                        applicationToInitialize.PermanentVault = this.permanentVault;
                        applicationToInitialize.ServerAccess = new ServerAccess(this.ServerVaultDataAccess, this, applicationToInitialize);

                        // Initialize an app domain for the application plugin, and instantiate/load it
                        // there.
                        // Under unit tests the application runs in the current domain, so no
                        // separate domain is created, no config file is applied and no code base
                        // is added.
                        if (UnitTestStatus.NotTesting)
                        {
                            AppDomainSetup appDomainsetup = new AppDomainSetup
                            {
                                ApplicationBase = applicationToInitialize.Path
                            };

                            // Delete any known assemblies from the given application domain, except if we know that they're more recent than the ones
                            // that the host uses.
                            foreach (var iterAssemblyToLoadFirst in assembliesToLoadFirst)
                            {
                                // Runs before the domain is created, so the new domain resolves
                                // the shared contract assemblies from the host rather than from
                                // older copies in the application folder.
                                AssemblyResolver.DeleteOverridableAssemblyIfOlder(iterAssemblyToLoadFirst, applicationToInitialize.Path);
                            }

                            // Use a possible config file.
                            string configFilePath = applicationToInitialize.AssemblyPath + ".config";
                            if (File.Exists(configFilePath))
                            {
                                appDomainsetup.ConfigurationFile = configFilePath;
                            }

                            // Create the application domain.
                            appDomain = AppDomain.CreateDomain(applicationToInitialize.Name, null, appDomainsetup);
                        }

                        // Initialize the assembly resolver and remote host within the application domain.
                        // It may have already been loaded, but that is fine.
                        AssemblyResolver assemblyResolver = (AssemblyResolver)appDomain.CreateInstanceFromAndUnwrap(typeof(AssemblyResolver).Assembly.Location, typeof(AssemblyResolver).FullName);
                        // Both objects are created inside the target domain and come back as
                        // cross-domain proxies. Their assemblies are loaded from the host's own
                        // locations, not from the application folder.
                        RemoteHost remoteHost = (RemoteHost)appDomain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(RemoteHost).FullName);
                        if (UnitTestStatus.NotTesting)
                        {
                            // Now that we have a in-domain place that we can ask and use for loading the assemblies, add the app path.
                            assemblyResolver.SetAdditionalCodeBases(new[] { applicationToInitialize.Path });

                            // Register cross domain events within the application domain.
                            remoteHost.RegisterEvents();

                            // Initialize the remote host within the target application domain.
                            remoteHost.Initialize(CallContext.SystemUsers, this.ServerVaultDataAccess, CrossDomainExceptionStorage.Local);
                        }

                        // Each application is initialized under the system admin vault passed in
                        // for this call, not under the permanent vault.
                        var operationContext = new OperationContext() { TransactionVault = systemAdminVault };
                        var newDomain = new RemoteDomain(appDomain, assemblyResolver, remoteHost);
                        var instantiatedApplication = remoteHost.CreateAndInitializeApplication(applicationToInitialize.AssemblyPath, applicationToInitialize.ApplicationClassName, applicationToInitialize, operationContext);
                        // The application is recorded only after CreateAndInitializeApplication
                        // returns. If that call throws, the error is reported, no
                        // RunningApplicationInfo is added for it and the domain created above is
                        // unloaded.
                        this.StoreApplicationNts(newDomain, instantiatedApplication, applicationToInitialize);
                    }
                    catch (Exception ex)
                    {
                        this.ErrorReporter.ReportError(applicationToInitialize.Name, ex);
                        if (appDomain != AppDomain.CurrentDomain)
                        {
                            this.ErrorReporter.ReportError(applicationToInitialize.Name, () => AppDomain.Unload(appDomain));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uninitializes the given applications.
        /// </summary>
        /// <param name="systemAdminVault">The system admin vault to be used for the transactions.</param>
        public void UninitializeApplications(Vault systemAdminVault)
        {
            using (this.ApplicationLock.Write(25000))
            {
                // Uninitialize the services.
                var operationContext = new OperationContext() { TransactionVault = systemAdminVault };
                foreach (var appInfo in this.applicationInfos)
                {
                    try
                    {
                        this.InvalidateAllConnectionsAndProviders(operationContext, appInfo, false);
                        // Connections and providers are invalidated first, while the instance is
                        // still alive. Then the instance is uninitialized, its handle disposed,
                        // and its domain unloaded, in that order. A failure at any step skips the
                        // rest of the steps for that application only.
                        appInfo.Instance.Value.Uninitialize(operationContext, appInfo.VaultApplicationInfo);
                        appInfo.Instance.Dispose();
                        appInfo.Instance = null;

                        // Unload the app domain
                        AppDomain.Unload(appInfo.Domain.AppDomain);
                    }
                    catch (Exception ex)
                    {
                        this.ErrorReporter.ReportError(appInfo.VaultApplicationInfo.Name, ex);
                    }
                }

                // Stop the service hosts:
                this.StopServiceHostsNts(this.permanentVault);

                // Clear the application infos.
                this.applicationInfos.Clear();
            }
        }

        /// <summary>
        /// Called to update the service hosts based on application data.
        /// </summary>
        /// <param name="systemAdminVault">The system admin vault to be used for the transactions.</param>
        /// <param name="initializationContext">The context of the initialization, e.g. what services are available (for applications).</param>
        public List<IServiceHost> UpdateServiceHosts(Vault systemAdminVault, ServiceHostInitializationContext initializationContext)
        {
            using (this.ApplicationLock.Write(25000))
            {
                // Find all the services in the added applications.
                // Used to optionally initialize the service hosts.
                List<Tuple<VaultApplicationInfo, RemoteHandle<IService>>> allNewServices = new List<Tuple<VaultApplicationInfo, RemoteHandle<IService>>>();

                // Whether the intelligent metadata layer is available.
                var intelligentMetadataLayerAvailable = initializationContext.IntelligentMetadataLayerLicenseValid;

                // Go through all registered applications.
                foreach (var app in this.applicationInfos)
                {
                    try
                    {
                        // Lets not access the services property in the remote application
                        // unless we have to.
                        if (null == app.Instance.Value.Services)
                        {
                            continue;
                        }

                        // Licensed check for intelligence layer services.
                        if (app.Instance.Value is ILicensedApplication licensedApp)
                        {
                            // Check for valid license.
                            if (false == ApplicationHost.IsValidLicenseStatus(licensedApp.GetApplicationLicenseStatus(null)))
                            {
                                // The application is invalid; skip it.
                                continue;
                            }
                        }

                        // Without the metadata-layer license, every service of an application is
                        // dropped if any one of them is an intelligence or repository-connector
                        // service, and an error is reported.
                        if (false == intelligentMetadataLayerAvailable)
                        {
                            if (app.Instance.Value.Services.Any(service => ApplicationHost.IsIntelligentMetadataLayerService(service)))
                            {
                                // The application uses intelligent metadata layer services without a license.
                                this.ErrorReporter.ReportError(app.VaultApplicationInfo.Name, ErrorStrings.NoLicenseForIML);

                                continue;
                            }
                        }

                        // Iterate through the currently registered services.
                        allNewServices.AddRange(app.Instance.Value.Services.Select(s => Tuple.Create(app.VaultApplicationInfo, RemoteHandle.Wrap<IService>(s, app.Domain))));
                    }
                    catch (Exception ex)
                    {
                        this.ErrorReporter.ReportError(app.VaultApplicationInfo.Name, ex);
                    }
                }

                if (intelligentMetadataLayerAvailable)
                {
                    // A host is created only when none of its type exists yet. Services found on
                    // later calls are not passed to a host that is already running.
                    if (null == this.IntelligenceServiceHost)
                    {
                        // Do we have intelligence services?
                        if (allNewServices.Any(p => p.Item2.Value is IIntelligenceService))
                        {
                            // Yes; initialize a new host for it.
                            var intelligenceServicesHost = new IntelligenceServiceHost(this);
                            intelligenceServicesHost.Start(
                                systemAdminVault,
                                this,
                                new ServerAccess(this.ServerVaultDataAccess, this, null),
                                allNewServices);
                            this.AddServiceHost(intelligenceServicesHost);
                        }
                    }

                    if (null == this.RepositoryConnectorHost)
                    {
                        // Do we have repository connector services?
                        if (allNewServices.Any(p => p.Item2.Value is IRepositoryConnectorService))
                        {
                            // Yes; initialize a new host for it.
                            var repositoryServicesHost = new RepositoryConnectorHost(this);
                            repositoryServicesHost.Start(
                                systemAdminVault,
                                this.nativeConverter,
                                this,
                                allNewServices);
                            this.AddServiceHost(repositoryServicesHost);
                        }
                    }
                }

                // Likewise for the object indexer.
                if (Common.FlaggedFeatures.Server.ObjectIndexerVaultApp)
                {
                    var objectIndexerServiceHost = this.GetServiceHost<ObjectIndexerServiceHost>();
                    if (null == objectIndexerServiceHost)
                    {
                        // Do we have a provider factory?
                        if (allNewServices.Any(p => p.Item2.Value is IObjectIndexerService))
                        {
                            // Yes; initialize a new host for it.
                            objectIndexerServiceHost = new ObjectIndexerServiceHost(this);
                            objectIndexerServiceHost.Start(
                                this.ServerVaultDataAccess,
                                allNewServices);
                            this.AddServiceHost(objectIndexerServiceHost);
                        }
                    }
                }

                // Returns the live list, which AddServiceHost may later replace.
                return this.serviceHosts;
            }
        }

        private void AddServiceHost<T>(T serviceHost) where T : class, IServiceHost
        {
            // Drops any existing host assignable to T before adding, so the list holds at most one
            // host per type and GetServiceHost<T> finds the newest one. The list is rebuilt
            // instead of changed in place, so callers holding the list returned by
            // UpdateServiceHosts keep the old contents.
            this.serviceHosts = this.serviceHosts.Where(p => p as T == null).ToList();
            this.serviceHosts.Add(serviceHost);
        }

        /// <summary>
        /// Executes an extension method.
        /// </summary>
        /// <param name="vault">The vault to use from the server.</param>
        /// <param name="application">The GUID of the application.</param>
        /// <param name="extension">The GUID of the service.</param>
        /// <param name="instance">The string instance.</param>
        /// <param name="method">The method name.</param>
        /// <param name="input">The method input.</param>
        /// <returns>The return value.</returns>
        public string ExecuteExtensionMethod(Vault vault, Guid application, string extension, string instance, string method, string input)
        {
            using (this.ApplicationLock.Read())
            {
                IExtensionMethodTarget serviceInstance = null;
                foreach (var appInfo in this.applicationInfos)
                {
                    try
                    {
                        if (appInfo.VaultApplicationInfo.Guid == application)
                        {
                            // Parsing happens inside the try, so a malformed extension GUID is
                            // reported against the matching application and then leads to the
                            // not-found exception below.
                            Guid extensionGuid = Guid.Parse(extension);
                            if (null != appInfo.Instance.Value.Services)
                            {
                                foreach (var service in appInfo.Instance.Value.Services)
                                {
                                    if (service is IExtensionMethodTarget s)
                                    {
                                        if (service.Guid == extensionGuid)
                                        {
                                            serviceInstance = s;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Stops after the first application with a matching GUID, whether or
                            // not a matching service was found.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.ErrorReporter.ReportError(appInfo.VaultApplicationInfo.Name, ex);
                    }
                }
                if (null == serviceInstance)
                {
                    throw new Exception(string.Format(ErrorStrings.ExtensionMethodNotFound, application.ToString(), extension, method));
                }

                var operationContext = new OperationContext() { TransactionVault = vault };
                // The access check runs under the caller's vault before any method call is made.
                // Denial throws instead of returning a value.
                if (false == serviceInstance.CheckExtensionMethodAccess(operationContext, instance, method))
                {
                    // The cast to IService works because serviceInstance came from the
                    // application's Services collection.
                    throw new UnauthorizedAccessException(string.Format(ErrorStrings.NoAdminRights, ((IService)serviceInstance).Name, method));
                }

                return serviceInstance.ExecuteExtensionMethod(operationContext, instance, method, input);
            }
        }

        private void StoreApplicationNts(RemoteDomain domain, IApplication application, VaultApplicationInfo appInfo)
        {
            this.applicationInfos.Add(new RunningApplicationInfo
            {
                Domain = domain,
                Instance = RemoteHandle.Wrap(application, domain),
                VaultApplicationInfo = appInfo
            });
        }

        /// <summary>
        /// Gets the status of the application license.
        /// </summary>
        /// <param name="application">The application id.</param>
        /// <param name="license">The license code - mainly for future cases where the application may need to be unlocked per user. Leave empty to get the status of own attempt to use the intelligence metadata layer service.</param>
        /// <returns>The status; or <see cref="MFApplicationLicenseStatus.MFApplicationLicenseStatusUninitialized"/> if the status cannot be queried (e.g. application not found or not running).</returns>
        public MFApplicationLicenseStatus GetApplicationLicenseStatus(Guid application, string license)
        {
            using (this.ApplicationLock.Read())
            {
                // Go through all registered applications.
                foreach (var app in this.applicationInfos)
                {
                    if (app.VaultApplicationInfo.Guid == application)
                    {
                        if (app.Instance.Value is ILicensedApplication licensedApp)
                        {
                            return licensedApp.GetApplicationLicenseStatus(license);
                        }

                        // If this is not a licensed application, no license is needed.
                        return MFApplicationLicenseStatus.MFApplicationLicenseStatusNotNeeded;
                    }
                }

                // Not found: just in case the web application has not yet been loaded, return indeterminate instead of throwing an exception.
                return MFApplicationLicenseStatus.MFApplicationLicenseStatusUninitialized;
            }
        }

        /// <summary>
        /// Gets the details of the given application license. This may include user names (to support per-user priced self-remote-hosting by managed service providers).
        /// </summary>
        /// <param name="application">The application id.</param>
        /// <param name="license">The license code - mainly for future cases where the application may need to be unlocked per user. Leave empty to get the details of own attempt to use the intelligence metadata layer service.</param>
        /// <returns>The license details; or empty if unknown.</returns>
        public string GetApplicationLicenseDetails(Guid application, string license)
        {
            using (this.ApplicationLock.Read())
            {
                // Go through all registered applications.
                foreach (var app in this.applicationInfos)
                {
                    if (app.VaultApplicationInfo.Guid == application)
                    {
                        if (app.Instance.Value is ILicensedApplication licensedApp)
                        {
                            return licensedApp.GetApplicationLicenseDetails(license);
                        }

                        // If this is not a licensed application, we cannot determine details.
                        return string.Empty;
                    }
                }

                // Not found.
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the license code of the application.
        /// </summary>
        /// <param name="vault">The vault to be used for remote operations.</param>
        /// <param name="application">The GUID of the application to set the license code for.</param>
        /// <param name="license">The license code. May be an empty string to delete the previous license code.</param>
        public void SetApplicationLicense(Vault vault, Guid application, string license)
        {
            using (this.ApplicationLock.Write())
            {
                // Go through all registered applications.
                foreach (var appInfo in this.applicationInfos)
                {
                    if (appInfo.VaultApplicationInfo.Guid == application)
                    {
                        if (appInfo.Instance.Value is ILicensedApplication licensedApp)
                        {
                            // Invalidate connections and service providers.
                            var operationContext = new OperationContext() { TransactionVault = vault };
                            this.InvalidateAllConnectionsAndProviders(operationContext, appInfo, false);

                            // Uninitialize the application.
                            appInfo.Instance.Value.Uninitialize(operationContext, appInfo.VaultApplicationInfo);

                            // Set the license.
                            licensedApp.SetApplicationLicense(license);

                            // Set the code to the application info as well.
                            appInfo.VaultApplicationInfo.LicenseCode = license;

                            // When the new license is invalid, the application stays uninitialized
                            // and its connections stay invalidated until a later license change or
                            // reinitialization.
                            if (false == ApplicationHost.IsValidLicenseStatus(licensedApp.GetApplicationLicenseStatus(null)))
                            {
                                // If the license is not OK, we're done.
                                return;
                            }

                            // If we're still here, re-initialize the application.
                            appInfo.Instance.Value.Initialize(operationContext, appInfo.VaultApplicationInfo);

                            // Find the services.
                            List<RemoteHandle<IService>> allNewServices = new List<RemoteHandle<IService>>();
                            if (null != appInfo.Instance.Value.Services)
                            {
                                allNewServices.AddRange(appInfo.Instance.Value.Services.Select(s => RemoteHandle.Wrap(s, appInfo.Domain)));
                            }

                            // Initialize connections and providers that have been defined in the service:
                            foreach (var iterService in allNewServices)
                            {
                                // A host that was not created, for example when the
                                // metadata-layer license is unavailable, gets nothing.
                                RepositoryConnectorHost?.CreateConnectionsFromService(vault, iterService, appInfo.VaultApplicationInfo);
                                IntelligenceServiceHost?.CreateProvidersFromService(vault, iterService, appInfo.VaultApplicationInfo);
                            }
                        }

                        // Done; there should be only one application with one specific GUID.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the remote domain of the application with the specified GUID.
        /// </summary>
        /// <param name="applicationGuid">The GUID of the application to look for.</param>
        /// <returns>The remote domain; or <c>null</c> if not found.</returns>
        public RemoteDomain GetRemoteDomainByApplicationGuid(Guid applicationGuid)
        {
            // No lock is taken here, unlike the other lookups. This is used through
            // IRemoteDomainMap, including from code that already holds ApplicationLock.
            foreach (var iterApplication in this.applicationInfos)
            {
                if (iterApplication.VaultApplicationInfo.Guid == applicationGuid)
                {
                    return iterApplication.Domain;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets whether the given license code is valid.
        /// </summary>
        /// <param name="status">The status code to test.</param>
        /// <returns>True if it is valid; false if not.</returns>
        private static bool IsValidLicenseStatus(MFApplicationLicenseStatus status)
        {
            // Grace and ValidWithWarnings count as usable. Every other status, including
            // Uninitialized and NotNeeded, counts as invalid.
            switch (status)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusGrace:
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValidWithWarnings:

                    return true;

                // Anything else.
                default:

                    return false;
            }
        }

        /// <summary>
        /// Stops the service hosts in the order they were added.
        /// </summary>
        /// <param name="vault">The vault to be used for permissions management.</param>
        private void StopServiceHostsNts(Vault vault)
        {
            // Unlike in the dispose method, we need to call stop for each service host first in
            // case the repository connector service host requires us to fire the OnStopping() event and
            // something else has been disposed.
            foreach (var iterServiceHost in this.serviceHosts)
            {
                // Certain service hosts, e.g. the repository connector host,
                // need to be stopped before dispose.
                iterServiceHost.Stop(vault);
            }
        }

        /// <summary>
        /// Checks whether the given service is related to the intelligent metadata layer.
        /// </summary>
        /// <param name="service">The service to test.</param>
        /// <returns>True if related; false if not.</returns>
        private static bool IsIntelligentMetadataLayerService(IService service)
        {
            if (true == IntelligenceServiceHost.IsRecognizableService(service))
            {
                return true;
            }

            if (true == RepositoryConnectorHost.IsRecognizableService(service))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Notifies that the metadata structure has changed and the applications need to be re-initialized.
        /// </summary>
        /// <param name="vault">The vault for which the notification has arrived for; needed to invalidate service hosts.</param>
        public void NotifyMetadataStructureChange(Vault vault)
        {
            using (this.ApplicationLock.Write())
            {
                // The caches are cleared before reinitialization, so applications read the changed
                // metadata structure.
                this.ServerVaultDataAccess.ClearMetadataStructureCaches();
                this.ReInitializeApplicationsNts(vault);
            }
        }

        /// <summary>
        /// Called to re-initialize all applications.
        /// </summary>
        /// <param name="vault">The vault for which the notification has arrived for; needed to invalidate service hosts.</param>
        public void ReInitializeApplications(Vault vault)
        {
            // Change to Application Model: use read/write.
            using (this.ApplicationLock.Write())
            {
                this.ReInitializeApplicationsNts(vault);
            }
        }

        private void ReInitializeApplicationsNts(Vault vault)
        {
            var operationContext = new OperationContext() { TransactionVault = vault };
            // Collects every connection ID that the applications still report. After the loop,
            // connections the repository host knows but that are missing from this set are treated
            // as removed.
            var allConnectionIdsCbn = new HashSet<string>();
            foreach (var appInfo in this.applicationInfos)
            {
                try
                {
                    // Reinitialize runs before invalidation, so recreated connections and
                    // providers reflect the application's new state.
                    appInfo.Instance.Value.Reinitialize(operationContext, appInfo.VaultApplicationInfo);
                    this.InvalidateAllConnectionsAndProviders(operationContext, appInfo, true, allConnectionIdsCbn);
                }
                catch (Exception ex)
                {
                    this.ErrorReporter.ReportError(appInfo.VaultApplicationInfo.Name, ex);
                }
            }

            // Finally, try to find any removed connections and invalidate them.
            if (null != this.RepositoryConnectorHost)
            {
                // Removed connections are invalidated with no service, no application and an empty
                // GUID, and recreate set to false, so they are only torn down.
                foreach (var iterInvalidatedConnection in this.RepositoryConnectorHost.FindRemovedConnections(allConnectionIdsCbn))
                {
                    this.RepositoryConnectorHost.InvalidateConnection(
                        operationContext,
                        null,
                        null,
                        Guid.Empty,
                        iterInvalidatedConnection,
                        false);
                }
            }
        }

        /// <summary>
        /// Invalidates the given app info that's known to exist in the application infos of this host.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="appInfo">The application info to invalidate.</param>
        /// <param name="recreateConnectionsAndProviders">Whether to re-create connections and proivders.</param>
        /// <param name="allConnectionIdsCbn">Optional storage for all connection IDs found.</param>
        private void InvalidateAllConnectionsAndProviders(
            IOperationContext operationContext,
            RunningApplicationInfo appInfo,
            bool recreateConnectionsAndProviders,
            HashSet<string> allConnectionIdsCbn = null)
        {
            if (null != appInfo.Instance.Value.Services)
            {
                var applicationGuid = appInfo.VaultApplicationInfo.Guid;
                foreach (var iterService in appInfo.Instance.Value.Services)
                {
                    var asRepo = iterService as IRepositoryConnectorService;
                    var asIntelligence = iterService as IIntelligenceService;
                    if (null != asRepo)
                    {
                        // Every connection reported by the service is recorded before invalidation
                        // is attempted. A failed invalidation still counts as present, so it is
                        // not treated as removed afterwards.
                        foreach (var iterConnectionId in asRepo.GetRepositoryConnectionIds(operationContext, true))
                        {
                            if (null != allConnectionIdsCbn)
                            {
                                // Keep track of all connection IDs.
                                allConnectionIdsCbn.Add(iterConnectionId);
                            }

                            try
                            {
                                // Nothing to invalidate when no repository connector host exists.
                                this.RepositoryConnectorHost?.InvalidateConnection(
                                    operationContext,
                                    asRepo,
                                    appInfo.VaultApplicationInfo,
                                    applicationGuid,
                                    iterConnectionId,
                                    recreateConnectionsAndProviders);
                            }
                            catch (Exception ex)
                            {
                                this.ErrorReporter.ReportError(
                                    RepositoryConnectorHost.GetConnectionFullNameAndId(iterConnectionId),
                                    ex);
                            }
                        }
                    }

                    if (null != asIntelligence)
                    {
                        foreach (var iterInstanceId in asIntelligence.GetConfiguredInstances())
                        {
                            try
                            {
                                // Each provider instance is invalidated separately, so one failure
                                // is reported and the remaining instances are still handled.
                                IntelligenceServiceHost?.InvalidateProvider(appInfo.VaultApplicationInfo, operationContext, asIntelligence, applicationGuid, iterInstanceId, recreateConnectionsAndProviders);
                            }
                            catch (Exception ex)
                            {
                                this.ErrorReporter.ReportError(IntelligenceServiceHost.GetIntelligenceProviderFullNameAndId(iterInstanceId), ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Information class for a running CLR or managed c# or other.NET application.
        /// </summary>
        private sealed class RunningApplicationInfo
        {
            /// <summary>
            /// Gets or sets the app domain that the application was loaded to.
            /// </summary>
            public RemoteDomain Domain { get; set; }

            /// <summary>
            /// Gets or sets the vault application information that the app domain was loaded with.
            /// </summary>
            public VaultApplicationInfo VaultApplicationInfo { get; set; }

            /// <summary>
            /// Gets or sets the application instance, wrapped around a remoting/cross-domain proxy.
            /// </summary>
            public RemoteHandle<IApplication> Instance { get; set; }

            /// <summary>
            /// Gets or sets a shared-domain server access object that is initialized for this vault application.
            /// </summary>
            public ServerAccess ServerAccess { get; set; }
        }
    }

    /// <summary>
    /// Serializable so the context is copied by value into application domains. The vault it holds
    /// crosses the domain boundary as a reference.
    /// </summary>
    [Serializable]
    public class OperationContext : IOperationContext
    {
        public CyviRelAPI.Vault TransactionVault
        {
            get;
            set;
        }
    }
}
