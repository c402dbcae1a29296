/*
 * Gives a hosted vault application one object through which it reaches the server: licensing,
 * event logging, terminologies, intelligence services, repository connectors, object indexers and
 * capability flags. Each section property of IServerAccess returns this same instance, and because
 * the class derives from MarshalByRefObject, one remote reference serves every section. Most calls
 * are forwarded to the vault data access object or to the service hosts given at construction. The
 * application info supplies names and the GUID used to build vault-side ids. The only mutable
 * state is the table of recent error stack hashes used to throttle repeated log entries.
 */
using CyviRel.Extensibility;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.AtomicIntelligenceProvider;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading.Tasks;

using CyviRelAPI;
using CyviRel.Common;
using Newtonsoft.Json;
using CyviRel.ExternalConnectorHost;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Common.FlaggedFeatures;
using CyviRel.Common.Definitions.Identity;
using static CyviRel.Common.Definitions.Identity.CommonEnums;
using TaskEx = System.Threading.Tasks.Task;

namespace CyviRel.ExternalConnectorHost
{
    public class ServerAccess : MarshalByRefObject, IServerAccess, ILicenseOperations, ILogOperations, ITerminologyOperations, IServerCapabilities, IIntelligenceServiceOperations, IExternalRepositoryOperations, IObjectIndexerOperations
    {
        #region private fields

        private VaultApplicationInfo appInfo;

        private IServerVaultDataAccess serverVaultDataAccess;

        private IServiceHosts hosts;

        #endregion

        public ServerAccess(IServerVaultDataAccess serverVaultDataAccess, IServiceHosts hosts, VaultApplicationInfo appInfo)
        {
            this.serverVaultDataAccess = serverVaultDataAccess;
            this.hosts = hosts;
            this.appInfo = appInfo;
        }

        /// <summary>
        /// One HttpClient per instance, shared by every licensing message this object sends.
        /// </summary>
        private HttpClient HttpClient { get; } = new HttpClient();

        #region Interface implementation for IServerAccess

        /// <summary>
        /// Returning this lets callers use the grouped interfaces while every call lands on the
        /// same object and the same fields.
        /// </summary>
        public ILicenseOperations License { get { return this; } }

        public ILogOperations Log { get { return this; } }

        public ITerminologyOperations Terminology { get { return this; } }

        public IIntelligenceServiceOperations IntelligenceServices { get { return this; } }

        public IExternalRepositoryOperations RepositoryConnectors { get { return this; } }

        /// <summary>
        /// Explicit implementations, so these capability objects are reached only through
        /// IServerCapabilities; each is created once when this instance is built.
        /// </summary>
        CyviRel.Extensibility.Common.ServerCapabilities.IntelligenceServiceCapabilities IServerCapabilities.IntelligenceServices
        {
            get;
        } = new IntelligenceServiceHosting.IntelligenceServiceSupportedCapabilities();

        CyviRel.Extensibility.Common.ServerCapabilities.RepositoryConnectorCapabilities IServerCapabilities.RepositoryConnectors
        {
            get;
        } = new CyviRel.Extensibility.Common.ServerCapabilities.RepositoryConnectorCapabilities();

        public IObjectIndexerOperations ObjectIndexes { get { return this; } }

        public IServerCapabilities Capabilities { get { return this; } }

        #endregion

        #region Interface implementation for ILicenseOperations

        /// <summary>
        /// Although placed in the licensing region, this serves IIntelligenceServiceOperations.
        /// FileContentSourceOnDisk.GetAsText reaches it through IntelligenceServices and caches the
        /// text it returns.
        /// </summary>
        public string GetTextContent(string filePath, int iMaxLength)
        {
            return this.serverVaultDataAccess.GetTextContentForFile(filePath, iMaxLength);
        }

        public string GetLicenseSerialNumber()
        {
            // Only the serial number is returned; the other license details are discarded.
            this.serverVaultDataAccess.GetLicenseDetails(out bool isExtended, out bool isSubscription, out string licSerNumber, out string licCode);
            return licSerNumber;
        }

        public void SubmitLicensingMessage(string msgType, string senderName, string message)
        {
            // Default endpoint for licensing messages, replaced below by a per-vault registry
            // value when one is set.
            string url = @"https://stats01.example/api/HttpTriggerCSharp1?code=YOUR_FUNCTION_KEY&action=add";

            try
            {
                // The key ends with the vault GUID, so each vault can have its own endpoint. Any
                // failure while reading it, or an empty value, keeps the default.
                string key = @"Software\Motive\CyviRel\18.9.6801.16\Server\MFServer\VaultOptions\" + this.serverVaultDataAccess.Vault.GetGUID();

                RegValue regValue = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.regReadOnly,
                    key, @"CyviRelLicenseMsgServer");

                if (regValue != null && regValue.GetValue() != null)
                {
                    string regUrl = regValue.GetValue().ToString();
                    if (!string.IsNullOrEmpty(regUrl))
                    {
                        url = regUrl;
                    }
                }
            }
            catch (Exception)
            {
            }

            string CustomerName = "N/A";
            this.serverVaultDataAccess.GetLicenseDetails(out bool isExtended, out bool isSubscription, out string licSerNumber, out string licCode);
            var vaultGUID = serverVaultDataAccess.Vault.GetGUID();
            var vaultName = serverVaultDataAccess.Vault.Name;

            // Posted as form fields. The customer name is always the fixed text shown, and the
            // creation time is UTC in the sortable "s" format, which has no zone suffix.
            var values = new Dictionary<string, string>{
                                                           { "type", msgType },
                                                           { "senderName", senderName },
                                                           { "licSerNumber", licSerNumber },
                                                           { "licCode", licCode },
                                                           { "customerName", CustomerName },
                                                           { "vaultGUID", vaultGUID },
                                                           { "vaultName", vaultName },
                                                           { "dateTimeCreated", DateTime.UtcNow.ToString( "s" ) },
                                                           { "message", message } };

            var content = new FormUrlEncodedContent(values);
            try
            {
                // The returned task is discarded, so the method returns before the post completes.
                // The catch only sees exceptions PostAsync throws while starting, not failures of
                // the request itself.
                var _ = HttpClient.PostAsync(url, content);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Interface implementation for ILogOperations

        public void WriteToEventLog(string source, Exception ex)
        {
            this.WriteToEventLog(source, ex, false);
        }

        public void WriteToEventLog(string source, Exception ex, bool supressRepeatingSimilarErrors)
        {
            // Log entries are labelled with the application name, followed by the source when it
            // is non-blank and different: app "Foo" with source "Bar" gives "Foo: Bar".
            string logSource = this.appInfo.Name;
            if (!string.IsNullOrWhiteSpace(source) && source != logSource)
            {
                logSource = logSource + ": " + source;
            }

            bool logWarningOfSuppression = false;
            if (supressRepeatingSimilarErrors)
            {
                // Locked because several threads may log at once and Dictionary is not
                // thread-safe.
                lock (ErrorMessageStackHashes)
                {
                    // The key combines source and stack trace, so exceptions of any type or
                    // message thrown from the same place under the same source count as the same
                    // error. A null stack trace counts as empty.
                    var hashCode = ((logSource ?? "") + ex.StackTrace).GetHashCode();
                    Tuple<DateTime, int> previousOccurence = null;
                    ErrorMessageStackHashes.TryGetValue(hashCode, out previousOccurence);
                    // Each key keeps the time its current window began and a count. Within an hour
                    // the first four occurrences are logged, the fourth with an extra warning, and
                    // later ones are dropped. Counts 1, 2 and 3 become 2, 3 and 4, and count 4
                    // returns early.
                    if (previousOccurence == null)
                    {
                        ErrorMessageStackHashes.Add(hashCode, new Tuple<DateTime, int>(DateTime.Now, 1));
                    }
                    else if ((DateTime.Now - previousOccurence.Item1).TotalHours > 1)
                    {
                        // Previous occurrence was more than an hour ago - clear this message and report it.
                        // So once an hour this error may be logged once.
                        //
                        ErrorMessageStackHashes[hashCode] = new Tuple<DateTime, int>(DateTime.Now, 1);
                    }
                    else
                    {
                        if (previousOccurence.Item2 > 3)
                        {
                            // A huge error rate? Don't even log the event.
                            return;
                        }
                        else
                        {
                            // The window start is kept, so the hour is measured from the first
                            // occurrence, not the latest.
                            ErrorMessageStackHashes[hashCode] = new Tuple<DateTime, int>(previousOccurence.Item1, previousOccurence.Item2 + 1);
                            // Item2 is the count before this increment, so the warning goes out
                            // with the fourth occurrence, which is the last one logged in the
                            // window.
                            if (previousOccurence.Item2 == 3)
                            {
                                logWarningOfSuppression = true;
                            }
                        }
                    }
                }
            }

            // Reached unless the entry was suppressed; the error itself is reported before any
            // suppression warning.
            this.hosts.ErrorReporter.ReportError(logSource, ex);

            if (logWarningOfSuppression)
            {
                this.hosts.ErrorReporter.ReportWarning(logSource, ErrorStrings.RepeatedErrorSuspended);
            }
        }

        /// <summary>
        /// Maps a source-and-stack hash to the window start time and occurrence count. Entries are
        /// reset after an hour but not removed.
        /// </summary>
        private Dictionary<int, Tuple<DateTime, int>> ErrorMessageStackHashes { get; } = new Dictionary<int, Tuple<DateTime, int>>();

        #endregion

        #region Interface implementation for ITerminologyOperations

        public bool IsExtensionAuthenticationSet( string instance, Extensibility.Authentication.ExtensionAuthenticationSpecialUserType easut )
        {
            // Translates the extensibility enum value into the common enum value of the same name,
            // and any other value throws. The check runs under the background call context, not a
            // caller's.
            var easutCommon = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType.None;
            switch (easut)
            {
                case CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.Administrator:
                    easutCommon = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType.Administrator;
                    break;
                case CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.ConnectorHost:
                    easutCommon = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType.ConnectorHost;
                    break;
                case CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.ExternalInterface:
                    easutCommon = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType.ExternalInterface;
                    break;
                case CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.None:
                    easutCommon = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType.None;
                    break;
                default:
                    throw new ApplicationException("Unknown ExtensionAuthenticationSpecialUserType");
            }
            return this.serverVaultDataAccess.IsExtensionAuthenticationSet(CallContext.Background.CallInformation, easutCommon, instance);
        }

        public IEnumerable<Term> GetTerms(IOperationContext operationContext, IService service, string instance, string baseTerm, TermRelationFlags relationFlags)
        {
            // Both checks pass the parameter name as the exception message.
            if (service == null)
            {
                throw new ArgumentException("service");
            }

            if (string.IsNullOrEmpty(instance))
            {
                throw new ArgumentException("instance");
            }

            // The service type picks the host: intelligence services use the caller's operation
            // context, while repository connectors use the background context. If the type matches
            // neither, or the matching host is not loaded, an empty list is returned.
            if (service is IIntelligenceService && this.hosts.IntelligenceServiceHost != null)
            {
                return this.hosts.IntelligenceServiceHost.GetSupportedTerms(operationContext, instance, baseTerm, relationFlags);
            }
            else if (service is IRepositoryConnectorService && this.hosts.RepositoryConnectorHost != null)
            {
                return this.hosts.RepositoryConnectorHost.GetSupportedTerms(CallContext.Background, instance, baseTerm, relationFlags);
            }

            return new List<Term>();
        }

        #endregion

        #region Interface implementation for IIntelligenceServiceOperations

        public void InvalidateIntelligenceProvider(IOperationContext operationContext, IIntelligenceService service, string providerId, bool recreate)
        {
            // Needs application info because its GUID scopes the provider id. With no intelligence
            // host loaded, the call does nothing.
            if (this.appInfo == null)
            {
                throw new ArgumentNullException();
            }

            this.hosts.IntelligenceServiceHost?.InvalidateProvider(this.appInfo, operationContext, service, this.appInfo.Guid, providerId, recreate);
        }

        #endregion

        #region Interface implementation for IRepositoryConnectors

        public void InvalidateRepositoryConnection( IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate )
        {
            // Same contract as for providers: the application GUID scopes the connection id, and a
            // missing repository host makes this a no-op.
            if ( this.appInfo == null )
            {
                throw new ArgumentNullException();
            }

            this.hosts.RepositoryConnectorHost?.InvalidateConnection( operationContext, service, this.appInfo, this.appInfo.Guid, connectionId, recreate );
        }

        #endregion

        #region Interface implementation for IIntelligenceServiceOperations

        public IAtomicIntelligenceProvider GetAtomicIntelligenceProvider( string name )
        {
            // Returns null rather than throwing when no intelligence host is loaded.
            if ( this.hosts.IntelligenceServiceHost != null )
            {
                return this.hosts.IntelligenceServiceHost.GetAtomicIntelligenceProvider( name );
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region Interface implementation for IObjectIndexerOperations

        public void NotifyIndexingOptionsChange(string repositoryName)
        {
            // Queued on the thread pool so the caller returns at once; exceptions inside the task
            // are not passed back to the caller.
            TaskEx.Run(() =>
            {
                this.serverVaultDataAccess.NotifyIndexingOptionsChange( CallContext.Background.CallInformation, repositoryName );
            });
        }

        public void NotifyVaultStructureChange(string repositoryName)
        {
            // Runs in the background like the indexing notice, without waiting for the vault to
            // handle it.
            TaskEx.Run(() =>
            {
                this.serverVaultDataAccess.NotifyVaultStructureChange();
            });
        }

        public void ResetObjectIndexerState( string indexerId )
        {
            // The indexer id given by the application is combined with the application GUID, so
            // the id the vault sees is scoped to this application.
            string cyviRelIndexerId = ObjectIndexerServiceHost.GetCyviRelIndexerId( this.appInfo.Guid, indexerId );
            this.serverVaultDataAccess.RequestObjectIndexerStateReset( cyviRelIndexerId );
        }

        public void RefreshObjectIndexers()
        {
            this.serverVaultDataAccess.RequestRefreshObjectIndexers();
        }

        public void ResetAndRefreshObjectIndexers( List<string> indexerIdsToReset )
        {
            // Each id is scoped with the application GUID the same way before the request. A null
            // list makes Select throw ArgumentNullException.
            this.serverVaultDataAccess.RequestObjectIndexerRefreshAndReset( indexerIdsToReset.Select( p => ObjectIndexerServiceHost.GetCyviRelIndexerId( this.appInfo.Guid, p ) ).ToList() );
        }

        #endregion

        public string GetServerBinaryExecutionMode()
        {
            return FlaggedFeatureModule.GetServerBinaryExecutionMode();
        }

        public ConnectionStatus GetConnectionStatus( string connectionId )
        {
            // With no repository host loaded, reports a disabled status marked
            // ConnectorFailedToLoad instead of throwing.
            if ( this.hosts.RepositoryConnectorHost == null )
            {
                return ConnectionStatus.CreateDisabled( connectionId, ConnectionState.ConnectorFailedToLoad );
            }

            return this.hosts.RepositoryConnectorHost.GetConnectionStatus( connectionId );
        }

    }
}
