using CyviRel.Common.Types;
using CyviRelAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// The server's side of the host: vault data and services that the server offers to the host.
    /// Implemented by the server; it is passed into application domains, so an implementation
    /// must be remotable.
    /// </summary>
    public partial interface IServerVaultDataAccess
    {
        /// <summary>
        /// Gets the vault.
        /// </summary>
        Vault Vault { get; }

        /// <summary>
        /// Gets the vault's property definitions.
        /// </summary>
        IPropertyDefs PropertyDefs { get; }

        /// <summary>
        /// Gets an object type of the vault.
        /// </summary>
        /// <returns>The object type; or <c>null</c> if the vault has none with that id.</returns>
        ObjectTypeBasic GetObjectType(int objectType);

        /// <summary>
        /// Gets the items of a value list; those of an object type's value list are its objects.
        /// </summary>
        /// <returns>The items; empty if the vault has no such value list.</returns>
        List<Lookup> GetValueListItems(int valueList);

        /// <summary>
        /// Reports an exception through the server.
        /// </summary>
        /// <param name="contextName">Where the exception occurred.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="isWarning">Whether to report it as a warning rather than an error.</param>
        void ReportException(string contextName, Exception exception, bool isWarning);

        /// <summary>
        /// Clears the server's caches of the metadata structure.
        /// </summary>
        void ClearMetadataStructureCaches();

        /// <summary>
        /// Gets the text content of a file.
        /// </summary>
        /// <param name="filePath">The path of the file.</param>
        /// <param name="maxLength">The maximum length of the text.</param>
        string GetTextContentForFile(string filePath, int maxLength);

        /// <summary>
        /// Gets the details of the server's license.
        /// </summary>
        void GetLicenseDetails(out bool isExtended, out bool isSubscription, out string licenseSerialNumber, out string licenseCode);

        /// <summary>
        /// Gets whether authentication data is stored for the extension instance and user type.
        /// </summary>
        bool IsExtensionAuthenticationSet(CallInformation callInformation, ExtensionAuthenticationSpecialUserType userType, string instance);

        /// <summary>
        /// Gets the authentication data stored for a user of an extension.
        /// </summary>
        /// <param name="userId">The user.</param>
        /// <param name="userType">The special user type, or None for an ordinary user.</param>
        /// <param name="extensionName">The extension, e.g. the repository connection id.</param>
        /// <param name="authenticationProviders">The names of the authentication providers whose data is accepted.</param>
        /// <param name="allowExpired">Whether data that has expired may be returned.</param>
        /// <param name="isExpired">Whether the returned data has expired.</param>
        /// <returns>The data; or <c>null</c> if none is stored.</returns>
        ExtensionAuthenticationResponse GetExtensionAuthenticationFromCache(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName, List<string> authenticationProviders, bool allowExpired, out bool isExpired);

        /// <summary>
        /// Stores the authentication data of a user of an extension.
        /// </summary>
        void AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName, string loginAccount, ExtensionAuthenticationResponse data);

        /// <summary>
        /// Removes the authentication data stored for a user of an extension, e.g. when it proved invalid.
        /// </summary>
        void RemoveExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string extensionName);

        /// <summary>
        /// Associates the calling user, and optionally groups, with subjects of a repository.
        /// </summary>
        void AssociateUser(CallInformation callInformation, string connectionId, RepositoryAclSubject user, List<RepositoryAclSubject> groups);

        /// <summary>
        /// Removes external objects that are gone from their repository.
        /// </summary>
        void RemoveObjects(CallInformation callInformation, IEnumerable<ObjID> objIds);

        /// <summary>
        /// Tells the server that the indexing options of a repository have changed.
        /// </summary>
        void NotifyIndexingOptionsChange(CallInformation callInformation, string repositoryName);

        /// <summary>
        /// Tells the server that the vault structure has changed.
        /// </summary>
        void NotifyVaultStructureChange();

        /// <summary>
        /// Asks the server to reset the state of an object indexer.
        /// </summary>
        void RequestObjectIndexerStateReset(string indexerId);

        /// <summary>
        /// Asks the server to refresh the object indexers.
        /// </summary>
        void RequestRefreshObjectIndexers();

        /// <summary>
        /// Asks the server to reset the given object indexers and refresh all.
        /// </summary>
        void RequestObjectIndexerRefreshAndReset(List<string> indexerIds);
    }
}
