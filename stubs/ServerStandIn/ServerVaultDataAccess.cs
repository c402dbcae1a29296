// Stand-in for the document server's vault data access that the connector host calls back into.
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    /// <summary>
    /// The server's side of the host, over a <see cref="ServerVaultStore"/>. It is handed into
    /// application domains, so it lives as long as the process.
    /// </summary>
    public partial class ServerVaultDataAccess : MarshalByRefObject, IServerVaultDataAccess
    {
        private static readonly object eventLogSync = new object();

        private readonly ServerVaultStore store;

        public ServerVaultDataAccess(ServerVaultStore store, Vault vault)
        {
            this.store = store;
            this.Vault = vault;
        }

        /// <summary>
        /// The file the events go to: the one CYVIREL_EVENTLOG names, as for the event log stand-in.
        /// </summary>
        public static string EventLogPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("CYVIREL_EVENTLOG");
                return string.IsNullOrEmpty(path) ? "CyviRel.events.log" : path;
            }
        }

        /// <summary>
        /// The events written to the event log file so far, one a line.
        /// </summary>
        public static string[] ReadEvents()
        {
            return File.Exists(EventLogPath) ? File.ReadAllLines(EventLogPath) : new string[0];
        }

        public Vault Vault { get; }

        public IPropertyDefs PropertyDefs => this.store;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Writes the exception to the event log file, one line, as the server's own event.
        /// </summary>
        public void ReportException(string contextName, Exception exception, bool isWarning)
        {
            string text = string.Format("{0:yyyy-MM-ddTHH:mm:ssZ} Server {1} {2}: {3}: {4}", DateTime.UtcNow, isWarning ? "Warning" : "Error",
                contextName, exception.GetType().FullName, exception.Message.Replace("\n", "\\n"));
            lock (eventLogSync)
            {
                File.AppendAllText(EventLogPath, text + Environment.NewLine);
            }
        }

        public void ClearMetadataStructureCaches()
        {
            this.store.ReloadMetadataStructure();
            this.store.Record("ClearMetadataStructureCaches");
        }

        public string GetTextContentForFile(string filePath, int maxLength)
        {
            string text = File.ReadAllText(filePath);
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public void GetLicenseDetails(out bool isExtended, out bool isSubscription, out string licenseSerialNumber, out string licenseCode)
        {
            isExtended = false;
            isSubscription = false;
            licenseSerialNumber = this.store.LicenseSerialNumber;
            licenseCode = this.store.LicenseCode;
        }

        public bool IsExtensionAuthenticationSet(CallInformation callInformation, ExtensionAuthenticationSpecialUserType userType, string instance)
        {
            return this.store.FindAuthentication(callInformation.UserID, userType, instance) != null;
        }

        public ExtensionAuthenticationResponse GetExtensionAuthenticationFromCache(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName, List<string> authenticationProviders, bool allowExpired, out bool isExpired)
        {
            isExpired = false;
            var authentication = this.store.FindAuthentication(userId, userType, extensionName);
            if (authentication == null || (authenticationProviders != null && authenticationProviders.Count > 0 && !authenticationProviders.Contains(authentication.Data?.ConfigurationName)))
            {
                return null;
            }
            return authentication.Data;
        }

        public void AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName, string loginAccount, ExtensionAuthenticationResponse data)
        {
            this.store.AddOrUpdateAuthentication(new ExtensionAuthentication { UserId = userId, UserType = userType, Extension = extensionName, LoginAccount = loginAccount, Data = data });
        }

        public void AssociateUser(CallInformation callInformation, string connectionId, RepositoryAclSubject user, List<RepositoryAclSubject> groups)
        {
            this.store.Record(string.Format("AssociateUser {0} {1} {2}", callInformation.UserID, connectionId, user?.RepositorySubjectId));
            this.store.Associate(new UserAssociation { UserId = callInformation.UserID, ConnectionId = connectionId, User = user, Groups = groups });
        }

        public void RemoveObjects(CallInformation callInformation, IEnumerable<ObjID> objIds)
        {
            this.store.Record("RemoveObjects " + string.Join(" ", objIds.Select(o => o.Type + "-" + (o.RepositoryItemId != null ? o.RepositoryConnectionId + ":" + o.RepositoryItemId : o.ID.ToString()))));
        }

        public void NotifyIndexingOptionsChange(CallInformation callInformation, string repositoryName)
        {
            this.store.Record("NotifyIndexingOptionsChange " + repositoryName);
        }

        public void NotifyVaultStructureChange()
        {
            this.store.Record("NotifyVaultStructureChange");
        }

        public void RequestObjectIndexerStateReset(string indexerId)
        {
            this.store.Record("RequestObjectIndexerStateReset " + indexerId);
        }

        public void RequestRefreshObjectIndexers()
        {
            this.store.Record("RequestRefreshObjectIndexers");
        }

        public void RequestObjectIndexerRefreshAndReset(List<string> indexerIds)
        {
            this.store.Record("RequestObjectIndexerRefreshAndReset " + string.Join(" ", indexerIds));
        }
    }
}
