using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// The host's agent within an application domain: it prepares the domain and creates the
    /// application there.
    /// </summary>
    public class RemoteHost : MarshalByRefObject
    {
        /// <summary>
        /// The host domain's exception storage, once initialized.
        /// </summary>
        private static CrossDomainExceptionStorage hostStorage;

        /// <summary>
        /// The server access, once initialized.
        /// </summary>
        private static IServerVaultDataAccess serverVaultDataAccess;

        /// <summary>
        /// Set while the current thread stores an exception, so that exceptions raised meanwhile
        /// are not stored in turn.
        /// </summary>
        [ThreadStatic]
        private static bool storing;

        /// <summary>
        /// The host lives as long as its domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Registers the handlers of the domain's exception events: exceptions of the
        /// application's own types are stored in the host's exception storage as they are thrown,
        /// because the host domain cannot load their types when they reach it, and unhandled
        /// exceptions are reported to the server.
        /// </summary>
        public void RegisterEvents()
        {
            AppDomain.CurrentDomain.FirstChanceException += StoreApplicationException;
            AppDomain.CurrentDomain.UnhandledException += ReportUnhandledException;
        }

        /// <summary>
        /// Initializes the domain: the system contexts and the storage of exceptions.
        /// </summary>
        /// <param name="systemUsers">The system users of the host.</param>
        /// <param name="serverVaultDataAccess">The server access of the host.</param>
        /// <param name="hostStorage">The exception storage of the host domain.</param>
        public void Initialize(IEnumerable<CallInformation> systemUsers, IServerVaultDataAccess serverVaultDataAccess, CrossDomainExceptionStorage hostStorage)
        {
            CallContext.InitializeSystemContexts(systemUsers, serverVaultDataAccess);
            RemoteHost.serverVaultDataAccess = serverVaultDataAccess;
            RemoteHost.hostStorage = hostStorage;
        }

        /// <summary>
        /// Loads the application assembly, creates the application and initializes it.
        /// </summary>
        /// <param name="assemblyPath">The path of the application assembly.</param>
        /// <param name="applicationClassName">The full name of the class implementing <see cref="IApplication"/>.</param>
        /// <param name="info">The application information.</param>
        /// <param name="operationContext">The context of the initialization.</param>
        /// <returns>The initialized application.</returns>
        public IApplication CreateAndInitializeApplication(string assemblyPath, string applicationClassName, VaultApplicationInfo info, OperationContext operationContext)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Type applicationType = assembly.GetType(applicationClassName, true);
            var application = (IApplication)Activator.CreateInstance(applicationType);
            application.Initialize(operationContext, info);
            return application;
        }

        private static void StoreApplicationException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (storing || hostStorage == null)
            {
                return;
            }
            string location = e.Exception.GetType().Assembly.IsDynamic ? "" : e.Exception.GetType().Assembly.Location;
            if (string.IsNullOrEmpty(location)
                || !location.StartsWith(AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                // Types the host resolves as well cross the domain boundary as they are.
                return;
            }

            storing = true;
            try
            {
                hostStorage.Set(CrossDomainExceptionStorage.Serialize(e.Exception));
            }
            catch (Exception)
            {
                // The exception itself goes on; only its copy is lost.
            }
            finally
            {
                storing = false;
            }
        }

        private static void ReportUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            if (exception != null && serverVaultDataAccess != null)
            {
                serverVaultDataAccess.ReportException(AppDomain.CurrentDomain.FriendlyName, CrossDomainException.Clean(exception), false);
            }
        }
    }
}
