using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Crawls the repository folder tree depth-first in time-limited batches. Subfolders go on a
    /// stack and discovered objects on a queue, and both are saved in the position so a crawl can
    /// resume after a restart.
    /// </summary>
    public class FolderCrawler
        : CustomCrawler<FolderCrawlerPosition>
    {
        /// <summary>
        /// Only the debug options can switch this on. When it is on, the configured periods are
        /// read as minutes instead of hours, so refreshes can be tested quickly.
        /// </summary>
        private bool FastRefresh => debugOptionsHandle != null
            ? debugOptionsHandle.Value.FastFolderCrawlerRefresh
            : false;

        /// <summary>
        /// Minutes to wait after a completed crawl before a new one starts. Zero, negative or
        /// missing options fall back to 23 hours, which is 1380 minutes.
        /// </summary>
        private int RefreshPeriodInMinutes
        {
            get
            {
                var periodInHours = 23;

                if (optionsHandle != null
                    && optionsHandle.Value.RefreshPeriodInHours > 0
                )
                {
                    periodInHours = optionsHandle.Value.RefreshPeriodInHours;
                }

                if (FastRefresh)
                {
                    return periodInHours;
                }
                else
                {
                    // Caps the value at int.MaxValue so that multiplying by 60 cannot overflow.
                    // For example, 24 hours gives 1440 minutes, and any value of 35791394 hours or
                    // more returns int.MaxValue.
                    return periodInHours < (int.MaxValue / 60)
                        ? periodInHours * 60
                        : int.MaxValue;
                }
            }
        }

        /// <summary>
        /// Minutes between full checks that return every object, whether it changed or not. The
        /// defaults match RefreshPeriodInMinutes, but this property has no overflow cap.
        /// </summary>
        private int NewObjectCheckPeriodInMinutes
        {
            get
            {
                var periodInHours = 23;

                if (optionsHandle != null
                    && optionsHandle.Value.NewObjectCheckPeriodInHours > 0
                )
                {
                    periodInHours = optionsHandle.Value.NewObjectCheckPeriodInHours;
                }

                if (FastRefresh)
                {
                    return periodInHours;
                }
                else
                {
                    // Unlike RefreshPeriodInMinutes, this multiplication is not capped and wraps
                    // around for very large hour values.
                    return periodInHours * 60;
                }
            }
        }

        /// <summary>
        /// Soft limit on each batch. It is only checked between folder reads, so a single slow
        /// folder or object lookup can run past it.
        /// </summary>
        private const int MaximumBatchProcessingTimeInMilliseconds = 15000;
        /// <summary>
        /// Leeway added to each object's last-change time when comparing it with the previous crawl
        /// start. For example, an object changed at 09:58 still counts as modified against a crawl
        /// that started at 10:00, because 09:58 plus 3 minutes is 10:01.
        /// </summary>
        private const int ModifiedCheckGranularityInMinutes = 3;

        private ErrorReportingLevel errorReportingLevel;
        private CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain.RemoteHandle<FolderCrawlerOptions> optionsHandle;
        private CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain.RemoteHandle<Extensibility.ExternalRepositories.DebugOptionsDeclaration> debugOptionsHandle;

        /// <summary>
        /// failedObjects counts every object that failed, while reportedFailedObjects counts only
        /// those whose error was written to the log. The gap between them is reported as unlogged
        /// failures when the crawl completes.
        /// </summary>
        private int failedObjects;
        private  int reportedFailedObjects;
        private string ExternalRepositoryConnectionId { get; set; }
        private Extensibility.Applications.IApplicationContext ApplicationContext { get; }

        private RepositoryConnectorHost Host { get; set; }
        private DateTime CrawlingStartedUtc { get; set; }
        private DateTime? PreviousCrawlingStartedUtc { get; set; }
        private DateTime? PreviousNewObjectCheckStartedUtc { get; set; }
        public DateTime? CrawlingCompletedUtc { get; set; }
        private Stack<FolderIdentity> Folders { get; set; }
        private Queue<ObjectVersionIdentity> KnownObjects { get; set; }

        // Contains a context that is re-used between connector interactions
        // to reduce the number of calls to the authentication service.
        private  RepositoryConnectorContext cachedContext;

        public FolderCrawler(
            string externalRepositoryConnectionId,
            Extensibility.Applications.IApplicationContext applicationContext,
            RepositoryConnectorHost host,
            ErrorReportingLevel errorReportingLevel,
            RemoteHandle<FolderCrawlerOptions> optionsHandle,
            RemoteHandle<Extensibility.ExternalRepositories.DebugOptionsDeclaration> debugOptionsHandle)
        {
            this.ExternalRepositoryConnectionId = externalRepositoryConnectionId;
            this.ApplicationContext = applicationContext;
            this.Host = host;
            this.errorReportingLevel = errorReportingLevel;
            this.optionsHandle = optionsHandle;
            this.debugOptionsHandle = debugOptionsHandle;
            this.KnownObjects = new Queue<ObjectVersionIdentity>();
        }

        /// <summary>
        /// True while queued folders or objects remain, or once the refresh period has passed since
        /// the last completed crawl. CrawlingCompletedUtc must be non-null when both collections
        /// are empty, otherwise .Value throws.
        /// </summary>
        public override bool HasMoreObjects
        {
            get
            {
                // Still data (subfolders and objects) in stack.
                if (Folders.Count > 0 || KnownObjects.Count > 0)
                {
                    return true;
                }

                /* The folder structure has been gone through, although avoiding new objects is
                   still possible.*/

                // The refresh period has passed since the last completed crawl -> crawl again.
                if (CrawlingCompletedUtc.Value.AddMinutes(RefreshPeriodInMinutes) < DateTime.UtcNow)
                {
                    return true;
                }

                // Everything is considered to be crawled
                return false;
            }
        }

        public override bool CanReturnRemovedObjects => false;

        public override CrawlerResponse GetNextBatch(int preferredBatchSize)
        {
            if (!HasMoreObjects)
            {   // No more objectes to crawl, should not be called in any case.
                return new CrawlerResponse();
            }
            // Both collections are empty here only when the refresh period has expired, so a new
            // crawl starts from the root. The previous crawl start is passed in as the new
            // PreviousCrawlingStartedUtc.
            if(Folders.Count == 0 && KnownObjects.Count == 0) // First call.
            {
                // Restart crawling, which will perform the first folder indexing operation.
                RestartCrawling(CrawlingStartedUtc /* Not really needed, since this is handled by MoveToFirstPosition.*/);
            }

            // Keeps track of the folder from which the crawler is discovering new objects. 
            // Used for error reporting if needed.
            FolderIdentity currentFolder = null;
            try
            {
                // Modified-only is the default. The iteration switches to new-object checking only
                // after a previous check exists and its period has passed; ShouldObjectBeIndexed
                // applies the same rule per object.
                var response = new CrawlerResponse
                {
                    Iteration = CrawlerResponse.CrawlerIteration.CheckForModifiedObjects
                };
                // Is there a need to periodically collect all data again?
                if (PreviousNewObjectCheckStartedUtc != null)
                {
                    // The new object check period has passed since the previous check.
                    if (CrawlingStartedUtc >
                        PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
                    {
                        response.Iteration = CrawlerResponse.CrawlerIteration.CheckForNewObjects;
                    }
                }

                // Measure how long processing a single batch takes. 
                var crawlTimer = new Stopwatch();
                crawlTimer.Start();

                var newAndModifiedObjects = new List<ObjectVersionIdentity>(preferredBatchSize);
                var unprocessedObjects = new List<ObjectVersionIdentity>(preferredBatchSize);
                do
                {
                    // Go through the folder structure until a sufficient amount of objects is found
                    // and there is a sufficient amount of time for processing.
                    if (KnownObjects.Count == 0)
                    {
                        // Pop is reached only when the object queue is empty, and the loop
                        // condition guarantees a folder remains at that point.
                        currentFolder = Folders.Pop();

                        var indexingInfo = GetFolderContentsForIndexing(currentFolder);
                        foreach(var newFolder in indexingInfo.Item1)
                        {
                            Folders.Push(newFolder);
                        }

                        foreach (var objectVersion in indexingInfo.Item2)
                        {
                            KnownObjects.Enqueue(objectVersion);
                        }

                        // All objects in this folder are now in the objects queue.
                        currentFolder = null;
                    }

                    // Moves only as many objects as are still needed to fill the batch. Anything
                    // left over stays in the queue for the next loop pass or the next call.
                    while (KnownObjects.Count > 0 && unprocessedObjects.Count < preferredBatchSize)
                    {
                        unprocessedObjects.Add(KnownObjects.Dequeue());
                    }


                    // Objects are checked against the connector in full groups of
                    // preferredBatchSize. A partial group is checked after the loop ends.
                    if (unprocessedObjects.Count >= preferredBatchSize)
                    {
                        newAndModifiedObjects.AddRange(GetNewAndModifiedObjects(unprocessedObjects));
                        unprocessedObjects.Clear();
                    }
                }
                // Ends the batch when the tree is exhausted, when enough changed objects have been
                // found, or when the time limit is reached. The result can contain more than
                // preferredBatchSize objects.
                while ((Folders.Count > 0 || KnownObjects.Count > 0) // Empty data check again. Should exit here when all folders and contents have been gone through.
                    && newAndModifiedObjects.Count < preferredBatchSize // Good amount of objects has been gathered.
                    && crawlTimer.ElapsedMilliseconds < MaximumBatchProcessingTimeInMilliseconds); // Crawling has taken quite long, so need to go forward.

                // Gather any modified or new objects that have not yet been checked for their last modified time.
                newAndModifiedObjects.AddRange(GetNewAndModifiedObjects(unprocessedObjects));
                response.NewAndModifiedObjects = newAndModifiedObjects;

                return response;
            }
            catch (Exception e)
            {
                // Wraps only failures that happen while listing a folder, so the error message
                // names that folder.
                if (currentFolder != null)
                {
                    throw new Exception(string.Format(ErrorStrings.FolderCrawlingFailed, currentFolder.ToString()), e);
                }
                else
                {
                    throw; // Don't modify exception trace.
                }
            }
            finally
            {
                // Crawling should end after going through the complete folder structure, data has been gone through.
                if (Folders.Count == 0 && KnownObjects.Count == 0)
                {
                    CrawlingCompleted();
                }
            }
        }

        /// <summary>
        /// This is a lazy iterator. Nothing runs and no counters change until the result is
        /// enumerated.
        /// </summary>
        private IEnumerable<ObjectVersionIdentity> GetNewAndModifiedObjects(
            IEnumerable<ObjectVersionIdentity> allObjects)
        {
            // Get information about the objects. This consumes quite much memory, but is needed to be able to deal with multi-object-version results.
            var objectInfoResults = GetObjectInfoForIndexing(allObjects.ToList()).ToList();
            string errorLogPath = GetLogPath();
            foreach (var objectResponse in objectInfoResults)
            {
                // Failures are logged only at Detailed reporting level or above. At lower levels
                // they are not counted either, so no warning is raised for them.
                if (objectResponse.Successful)
                {
                    if (ShouldObjectBeIndexed(objectResponse.Result))
                    {
                        yield return objectResponse.Result.Identity;
                    }
                }
                else
                {
                    // Report errors to the log.
                    if (errorReportingLevel >= ErrorReportingLevel.Detailed)
                    {
                        failedObjects++;
                        // If writing to the log fails, the object is still counted as failed but
                        // not as reported, and the crawl continues.
                        try
                        {
                            File.AppendAllText(
                                errorLogPath,
                                string.Format(
                                    ErrorStrings.FailedCrawlingForSingleObject,
                                    objectResponse.RequestedIdentity,
                                    objectResponse.Error)
                            );
                            reportedFailedObjects++;
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Tries indexing info first. If the request partly succeeds but returns no indexing info
        /// at all, it asks again for object version info.
        /// </summary>
        private List<ObjectVersionDataResponse> GetObjectInfoForIndexing(
            IReadOnlyList<ObjectVersionIdentity> ids
        )
        {
            return this.WithContext(context =>
            {
                var request = new
                    Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest(
                        context.Declaration.Value,
                        context.MappedDeclaration.Types,
                        context.MappedDeclaration.Properties);

                // Start by requesting indexing info
                request.SetIndexingInfoRequest(RequestPartUsage.Required);

                var objectInfo = context.Session.GetObjectData(ids, request).ToList();

                // Great! Indexing data is available after all.
                if (objectInfo.Any(o => o.Result?.IndexingInfo != null))
                {
                    return objectInfo;
                }

                // Nothing succeeded, so there is nothing more to try.
                if (!objectInfo.Any(o => o.Successful))
                {
                    return objectInfo;
                }

                // All of them may be 'indexing not supported'
                if (objectInfo.All(o => o.Result?.IndexingInfo == null))
                {
                    // Everything failed, so, changeing the indexing info request
                    // into object version info request.
                    request = new
                        Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest(
                            context.Declaration.Value,
                            context.MappedDeclaration.Types,
                            context.MappedDeclaration.Properties);
                }

                // Proceed with object version info request.
                request.SetObjectInfoRequest(RequestPartUsage.Required);

                return context.Session.GetObjectData(ids, request).ToList();
            });
        }

        public override FolderCrawlerPosition GetCurrentPosition()
        {
            return new FolderCrawlerPosition(
                CrawlingStartedUtc,
                PreviousCrawlingStartedUtc,
                PreviousNewObjectCheckStartedUtc,
                CrawlingCompletedUtc,
                Folders,
                KnownObjects,
                failedObjects,
                reportedFailedObjects
            );
        }

        /// <summary>
        /// Starts a fresh crawl with no history. Because PreviousCrawlingStartedUtc is null, every
        /// object in the first pass is returned.
        /// </summary>
        public override void MoveToFirstPosition()
        {
            var rootFolder = GetRootFolder();
            if(!rootFolder.IsValid())
            {
                throw new
                    Extensibility.ExternalRepositories.Exceptions.ConnectorException(
                        ErrorType.ConnectorFailed
                        ,
                        string.Format(
                            ErrorStrings.InvalidRootFolder
                            , ExternalRepositoryConnectionId
                        )
                    );
            }
            // Start the crawling from the root folder.
            CrawlingStartedUtc = DateTime.UtcNow;
            PreviousCrawlingStartedUtc = null;
            PreviousNewObjectCheckStartedUtc = null;
            CrawlingCompletedUtc = null;
            KnownObjects.Clear();
            // Replaces the stack instead of clearing it, because MoveToPosition may have installed
            // a different instance.
            Folders = new Stack<FolderIdentity>();
            Folders.Push(rootFolder.Identity);

            failedObjects = 0;
            reportedFailedObjects = 0;
        }

        private FolderInfo GetRootFolder()
        {
            // Single throws unless the connector returns exactly one result for the root folder.
            return this.WithContext(context =>
            {
                var rootFolderId = context.Connection.Value.GetConnectionInfo().RootFolderId;
                var folderRequest = new Extensibility.Hosting.ExternalRepositories.HostFolderDataRequest(
                    context.Declaration.Value)
                    .SetFolderInfoRequest(RequestPartUsage.Required);

                return context.AcquireFolderSource().GetFolderData(
                    new[] { new FolderIdentity(rootFolderId) },
                    folderRequest)
                        .Unwrap(r => r.Result)
                        .Single()
                        .FolderInfo;
            });
        }

        public override bool MoveToPosition(FolderCrawlerPosition position)
        {
            // Get the provided position (data). 
            try
            {
                // Restores the saved state. The crawl start times are restored unless a new crawl
                // starts now, in which case the saved start becomes the previous start.
                Folders = position.GetFoldersAsStack();
                KnownObjects = position.GetObjectsAsQueue();
                CrawlingCompletedUtc = position.CrawlingCompletedUtc;
                PreviousNewObjectCheckStartedUtc = position.PreviousNewObjectCheckStartedUtc;
                failedObjects = position.FailedObjects;
                reportedFailedObjects = position.ReportedFailedObjects;

                // Setting the start time of the current crawling process based on the given position. 
                // A finished crawl whose refresh period has not passed stays idle and keeps its
                // start, the cutoff of the crawl that follows it.
                if (Folders.Count > 0 || KnownObjects.Count > 0 || !HasMoreObjects)
                {
                    CrawlingStartedUtc = position.CrawlingStartedUtc;
                    PreviousCrawlingStartedUtc = position.PreviousCrawlingStartedUtc;
                }
                // End of the previous (or currently the first ever) crawling 
                // process was reached and a new crawl should be launched.
                else
                {
                    // Restarts only after the refresh period has passed.
                    RestartCrawling(position.CrawlingStartedUtc);
                }
                return true;
            }
            catch (Exception e)
            {
                Host.ApplicationHost.ErrorReporter.ReportError(
                    Host.GetConnectionFullNameAndId(ExternalRepositoryConnectionId),
                    string.Format(ErrorStrings.FailedMoveToPosition, e));
                return false;
            }
        }

        protected override bool ReportError(string msg, ErrorLevel errorLevel)
        {
            // Compares the two different enums by their numeric values.
            if ((int)errorLevel >= (int)errorReportingLevel)
            {
                Host.ApplicationHost.ErrorReporter.Report(
                    Host.GetConnectionFullNameAndId(ExternalRepositoryConnectionId),
                    msg,
                    ProviderErrorReporting.ErrorLevelToEventLogType(errorLevel));
            }
            // Always reports the error as handled, even when it was filtered out by level.
            return true;
        }

        #region Folder related information retrieval

        /// <summary>
        /// Gets all subfolder and object contents of a folder
        /// </summary>
        /// <returns>A list of subfolder identities and a list of object identities contains within the folder</returns>
        private Tuple<List<FolderIdentity>, List<ObjectVersionIdentity>> GetFolderContentsForIndexing(FolderIdentity folder)
        {
            var folderIdentities = new List<FolderIdentity>();
            var objectIdentities = new List<ObjectVersionIdentity>();

            FolderContents folderContents;
            try
            {
                folderContents = GetFolderContentsFromConnector(folder);
            }
            catch (ConnectorException ce)
            {
                // A folder that has been moved, deleted etc should not cause the crawling to fail.
                if (ce.HasErrorOfType(ErrorType.DataNotFound, ErrorType.ConnectionNotFound))
                {
                    return new Tuple<List<FolderIdentity>, List<ObjectVersionIdentity>>(
                        folderIdentities, objectIdentities);
                }
                else
                {
                    throw;
                }
            }

            foreach (var folderData in folderContents.Folders)
            {   // Folder contains other folders.
                folderIdentities.Add(folderData.Identity);

                // Folders may also have object data that should be indexed.
                if (optionsHandle.Value.IndexObjectDataAssociatedWithFolders
                    && folderData.ObjectData != null)
                {
                    objectIdentities.Add(folderData.ObjectData.Identity);
                }
            }

            foreach (var objectData in folderContents.Objects)
            {   // Objects. Not interested in the folder info that is returned in addition to other data.
                objectIdentities.Add(objectData.Identity);
            }

            return new Tuple<List<FolderIdentity>, List<ObjectVersionIdentity>>(folderIdentities, objectIdentities);
        }

        internal FolderContents GetFolderContentsFromConnector(FolderIdentity folder)
        {
            return this.WithContext(context =>
            {
                var objectRequest =
                    new Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest(
                            context.Declaration.Value,
                            context.MappedDeclaration.Types,
                            context.MappedDeclaration.Properties);

                var folderRequest =
                    new Extensibility.Hosting.ExternalRepositories.HostFolderDataRequest(
                        context.Declaration.Value)
                        .SetObjectDataRequest(RequestPartUsage.Required, objectRequest);

                var folderContentsRequest =
                    new Extensibility.Hosting.ExternalRepositories.HostFolderContentsRequest(
                        context.Declaration.Value);


                return context.AcquireFolderSource().GetFolderContents(
                    folder,
                    folderContentsRequest,
                    objectRequest,
                    folderRequest);
            });
        }
        #endregion Folder related information retrieval

        #region Object specific information retrieval
        /// <summary>
        /// Checks if the given object should be included in the indexing batch.
        /// </summary>
        /// <param name="objectData">The object</param>
        /// <returns>Whether to include the object in the indexing batch.</returns>
        private bool ShouldObjectBeIndexed(ObjectVersionData objectData)
        {
            // With no previous crawl, every object is treated as new.
            if (PreviousCrawlingStartedUtc == null)
            {
                // Previous crawl start missing -> this is the first crawling 
                // iteration and all objects are new -> include the object.
                return true;
            }
            if (PreviousNewObjectCheckStartedUtc == null ||
                CrawlingStartedUtc > PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
            {
                // All objects should be included since this is either the first crawling iteration for newly created objects or it'st time to do a full check again.
                return true;
            }

            // Check the last modified date of the object.
            var lastModifiedForIndexing =
                objectData.GetLastChangeForIndexing(ExtensionMethods.LastChangeUnavailable.UseObjectVersionInfo);

            // The granularity is there just to add some leeway to the modified date checking to ensure that the last modified dates don't differ between the external system and CyviRel.
            if (lastModifiedForIndexing.AddMinutes(ModifiedCheckGranularityInMinutes) > PreviousCrawlingStartedUtc.Value)
            {   // Modified since last all-object-check
                return true;
            }

            // Nothing new to check about the object
            return false;
        }

        #endregion Object specific information retrieval

        #region Helpers
        /// <summary>
        /// Restart crawling from root folder by adding the root folder to the folders list.
        /// </summary>
        /// <param name="previousCrawlingStarted">When the previous crawling iteration launched or last tim a full check was performed.</param>
        private void RestartCrawling(DateTime previousCrawlingStarted)
        {
            var rootFolder = GetRootFolder();
            if (!rootFolder.IsValid())
            {
                throw new
                    Extensibility.ExternalRepositories.Exceptions.ConnectorException(
                        ErrorType.ConnectorFailed
                        ,
                        string.Format(
                            ErrorStrings.InvalidRootFolder
                            , ExternalRepositoryConnectionId
                        )
                    );
            }

            // This timestamp becomes the cutoff for modified-object checks in the new crawl.
            PreviousCrawlingStartedUtc = previousCrawlingStarted;
            CrawlingStartedUtc = DateTime.UtcNow;

            CrawlingCompletedUtc = null;

            // Failure counts are reset for the new crawl, and its log file gets a new name from
            // the new start time.
            failedObjects = 0;
            reportedFailedObjects = 0;

            Folders = new Stack<FolderIdentity>();
            Folders.Push(rootFolder.Identity);
        }

        /// <summary>
        /// Performs the necessary logic when a crawling iteration has ended.
        /// </summary>
        private void CrawlingCompleted()
        {
            if (failedObjects > 0)
            {
                string failedReportWarningMessage =
                    string.Format(
                        ErrorStrings.FailedObjectsDuringFolderCrawling,
                        failedObjects,
                        GetLogPath());
                if (failedObjects > reportedFailedObjects)
                {
                    failedReportWarningMessage +=
                        string.Format(
                            ErrorStrings.FailedObjectReportsDuringFolderCrawling,
                            failedObjects - reportedFailedObjects);
                }

                Host.ApplicationHost.ErrorReporter.ReportWarning(
                    Host.GetConnectionFullNameAndId(ExternalRepositoryConnectionId),
                    failedReportWarningMessage);
            }

            // The start of the finished crawl becomes the cutoff for the next crawl's modification
            // checks.
            PreviousCrawlingStartedUtc = CrawlingStartedUtc;

            CrawlingCompletedUtc = DateTime.UtcNow;

            // Reset new object check time if needed.
            if (PreviousNewObjectCheckStartedUtc == null ||
                CrawlingStartedUtc > PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
            {
                PreviousNewObjectCheckStartedUtc = CrawlingStartedUtc;
            }
        }

        private string GetLogPath()
        {
            // One log file per connection and crawl start, for example "conn-20240101093000.log".
            return Path.Combine(ApplicationContext.TempPath, $"{ExternalRepositoryConnectionId}-{CrawlingStartedUtc:yyyyMMddHHmmss}.log");
        }

        /// <summary>
        /// Gets a fresh context if needed, or uses the cached context to call the provided function
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <param name="func">Function receiving the context.</param>
        /// <returns>Result of the function</returns>
        private TResult WithContext<TResult>(Func<RepositoryConnectorContext, TResult> func)
        {
            // Makes at most two attempts. Each failure disposes the cached context so that the
            // next attempt gets a fresh one.
            const int maxRetries = 2;
            for (var retry = maxRetries; retry > 0; retry--)
            {
                if (cachedContext == null)
                {
                    cachedContext = Host.GetContext(CallContext.Background, ExternalRepositoryConnectionId);
                }

                try
                {
                    return func(cachedContext);
                }
                catch (ConnectorException ce)
                {
                    // Errors from the connector that are not related to the session are rethrown
                    // at once without a retry. Any other exception type gets one retry.
                    if (ce.ErrorType.IsSessionTransient() == false)
                    {   // Not session related, too bad. Propagate.
                        throw;
                    }

                    cachedContext?.Dispose();
                    cachedContext = null;
                    if (retry == 1)
                    {   // This was the last retry.
                        throw;
                    }
                    // Let the loop restart the function...
                }
                catch(Exception)
                {
                    cachedContext?.Dispose();
                    cachedContext = null;
                    if (retry == 1)
                    {   // This was the last retry.
                        throw;
                    }
                    // Let the loop restart the function...
                }
            }
            // We should never get here, but to make the compiler happy...
            throw new ApplicationException("Attempts exhausted without error");
        }

        #endregion Helpers

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cachedContext?.Close();
                cachedContext?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Disposable
    }
}
