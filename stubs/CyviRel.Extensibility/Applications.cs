// Stand-in for CyviRel.Extensibility.Applications: the contract between vault applications and the host.
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.AtomicIntelligenceProvider;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Common.ServerCapabilities;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRelAPI;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>
    /// A vault application; the host creates it in its own AppDomain.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// The services the application offers; may be null.
        /// </summary>
        IEnumerable<IService> Services { get; }

        void Initialize(IOperationContext operationContext, IApplicationContext applicationContext);

        void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext);

        void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext);
    }

    /// <summary>
    /// An application that needs a licence code.
    /// </summary>
    public interface ILicensedApplication
    {
        MFApplicationLicenseStatus GetApplicationLicenseStatus(string license);

        string GetApplicationLicenseDetails(string license);

        void SetApplicationLicense(string license);
    }

    public interface IService
    {
        Guid Guid { get; }

        string Name { get; }
    }

    /// <summary>
    /// A service whose methods the server's clients can call by name.
    /// </summary>
    public interface IExtensionMethodTarget
    {
        bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method);

        string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input);
    }

    /// <summary>
    /// What the host tells an application about itself.
    /// </summary>
    public interface IApplicationContext
    {
        Guid Guid { get; }

        string Name { get; }

        /// <summary>
        /// A folder where the application may write temporary files.
        /// </summary>
        string TempPath { get; }

        /// <summary>
        /// The server's services offered to the application.
        /// </summary>
        IServerAccess ServerAccess { get; }
    }

    public interface IOperationContext
    {
    }

    /// <summary>
    /// The server's services offered to applications.
    /// </summary>
    public interface IServerAccess
    {
        ILicenseOperations License { get; }

        ILogOperations Log { get; }

        ITerminologyOperations Terminology { get; }

        IIntelligenceServiceOperations IntelligenceServices { get; }

        IExternalRepositoryOperations RepositoryConnectors { get; }

        IObjectIndexerOperations ObjectIndexes { get; }

        IServerCapabilities Capabilities { get; }
    }

    public interface ILicenseOperations
    {
        string GetLicenseSerialNumber();

        void SubmitLicensingMessage(string msgType, string senderName, string message);
    }

    public interface ILogOperations
    {
        void WriteToEventLog(string source, Exception ex, bool supressRepeatingSimilarErrors);
    }

    public interface ITerminologyOperations
    {
        IEnumerable<Term> GetTerms(IOperationContext operationContext, IService service, string instance, string baseTerm, TermRelationFlags relationFlags);

        bool IsExtensionAuthenticationSet(string instance, ExtensionAuthenticationSpecialUserType easut);
    }

    public interface IIntelligenceServiceOperations
    {
        string GetTextContent(string filePath, int iMaxLength);

        void InvalidateIntelligenceProvider(IOperationContext operationContext, IIntelligenceService service, string providerId, bool recreate);

        IAtomicIntelligenceProvider GetAtomicIntelligenceProvider(string name);
    }

    public interface IExternalRepositoryOperations
    {
        void InvalidateRepositoryConnection(IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate);

        ConnectionStatus GetConnectionStatus(string connectionId);
    }

    public interface IObjectIndexerOperations
    {
        void NotifyIndexingOptionsChange(string repositoryName);

        void NotifyVaultStructureChange(string repositoryName);

        void ResetObjectIndexerState(string indexerId);

        void RefreshObjectIndexers();

        void ResetAndRefreshObjectIndexers(List<string> indexerIdsToReset);
    }

    public interface IServerCapabilities
    {
        IntelligenceServiceCapabilities IntelligenceServices { get; }

        RepositoryConnectorCapabilities RepositoryConnectors { get; }

        string GetServerBinaryExecutionMode();
    }
}
