/*
 * Serves batches of indexing results for an external repository connection to a caller that polls
 * with logical timestamps. It draws on two sources: changes pushed in through object-change events
 * and queued in two dictionaries, and pages read from a repository crawler. Each GetNextBatch maps
 * the request timestamp back to a crawler position, or restarts the crawl. It then waits for a
 * background task that drains the queued changes first and fills the remainder from the crawler,
 * and finally prefetches the following batch under the timestamp it returns. Crawler state, the
 * pending task and its request are guarded by indexingLock, and the change queues by
 * quickIndexLock, which is always taken inside indexingLock when both are held. Subclasses turn
 * identities into result objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.Json;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

using System.Collections.Concurrent;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public abstract class IndexerBase<TResultObject, TAdditionalParameters> : IDisposable
        where TResultObject : IndexingResult
        where TAdditionalParameters : IndexerParameterBase
    {
        /// <summary>
        /// Supplies the external repository name used in error messages, notifications and
        /// connection lookups.
        /// </summary>
        private IndexInfo indexInfo;
        /// <summary>
        /// Filters every batch of identities before conversion, so objects outside this partition
        /// never reach the results.
        /// </summary>
        private IndexerPartition partition;
        /// <summary>
        /// May be null; in that case errors are unlimited, all changes are reacted to and
        /// RepositoryIndexerOptionsCbn stays null.
        /// </summary>
        private RemoteHandle<SearchIndexOptions> searchIndexOptionsCbn;
        private MappedRepositoryConnectorDeclaration mappedDeclaration;
        /// <summary>
        /// Stamps queued changes, records CreatedAtUtc in generated timestamps and provides the
        /// local clock for skew checks.
        /// </summary>
        private HighResolutionTimestampSource timestampSource;

        /// <summary>
        /// Cancelled by CancelIndexing and Dispose; it feeds the linked stopToken rather than being
        /// checked directly.
        /// </summary>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Linked to both the host stop token and cancelToken, so stopping either one ends waits
        /// and aborts crawler steps.
        /// </summary>
        private CancellationTokenSource stopTokenSource;
        private CancellationToken stopToken;
        /// <summary>
        /// When true, objects found by crawling are reported back through the host as changed in
        /// the repository.
        /// </summary>
        private bool notifyChangesToServer;

        /// <summary>
        /// Parameters of the batch chain in progress; a later batch must pass equal parameters
        /// until StartNts clears them.
        /// </summary>
        private TAdditionalParameters PreviousParameters { get; set; }

        /// <summary>
        /// Volatile because GetNextBatch reads it outside indexingLock; writes happen under the
        /// lock or during Dispose.
        /// </summary>
        private volatile Task<CrawlingResults> crawlerTask;
        //Currently running indexing request (beginning of the batch)
        private IndexingRequest currentTaskRequest;
        /// <summary>
        /// Makes Dispose idempotent.
        /// </summary>
        private bool disposed;

        //Called by IndexerBase
        protected abstract IReadOnlyList<TResultObject> ConvertToIndexerResults(
            IReadOnlyList<ObjectVersionIdentity> foundObjects, LogicalTimestamp afterBatch, TAdditionalParameters customParameters);

        //Called by IndexerBase
        protected abstract IReadOnlyList<TResultObject> ConvertToRemovedIndexerResults(
            IReadOnlyList<ConnectorCallResult> removedObjects, LogicalTimestamp afterBatch, TAdditionalParameters customParameters);

        protected abstract ObjID GetObjId(TResultObject result);

        public RepositoryIndexerOptions RepositoryIndexerOptionsCbn { get; set; }
        /// <summary>
        /// Returns -1 when no options are given, and -1 means unlimited wherever the limit is
        /// checked.
        /// </summary>
        private int ErrorLimitInOneBatch
        {
            get
            {
                return searchIndexOptionsCbn?.Value.ErrorLimitInOneBatch ?? -1;
            }
        }
        protected string RepositoryConnectionId
        {
            get
            {
                return indexInfo.ExternalRepository;
            }
        }
        protected RepositoryConnectorHost Host { get; private set; }

        private IRepositoryCrawler Crawler { get; set; }

        //Objects that has been changed since the indexer started
        private object quickIndexLock = new object();
        private Dictionary<ObjectIdentity, QuickUpdateCapture> updateQuickly
            = new Dictionary<ObjectIdentity, QuickUpdateCapture>(ObjectIdentity.EqualityComparer);
        private Dictionary<ObjectIdentity, QuickUpdateCapture> removeQuickly
            = new Dictionary<ObjectIdentity, QuickUpdateCapture>(ObjectIdentity.EqualityComparer);

        //Sequential indexing operations
        private object indexingLock = new object();

        /// <summary>
        /// Throws only for a null crawler. Every other argument is stored as given, and
        /// searchIndexOptionsCbn decides whether options are built.
        /// </summary>
        protected IndexerBase(IndexInfo indexInfo, IndexerPartition partition, RemoteHandle<SearchIndexOptions> searchIndexOptionsCbn,
            MappedRepositoryConnectorDeclaration mappedDeclaration, RepositoryCrawler crawler, RepositoryConnectorHost host, bool notifyChangesToServer)
        {
            if (crawler == null)
                throw new ArgumentNullException(nameof(crawler));

            this.Host = host;
            this.indexInfo = indexInfo;
            this.partition = partition;
            this.searchIndexOptionsCbn = searchIndexOptionsCbn;
            this.mappedDeclaration = mappedDeclaration;

            this.timestampSource = new HighResolutionTimestampSource(Host.ApplicationHost);
            this.Crawler = crawler;

            // Linking means a host-wide stop and a per-indexer CancelIndexing both cancel the same
            // token used by every lock section.
            stopTokenSource = CancellationTokenSource.CreateLinkedTokenSource(host.StopToken, cancelToken.Token);
            stopToken = stopTokenSource.Token;
            this.notifyChangesToServer = notifyChangesToServer;

            if (this.searchIndexOptionsCbn != null)
            {
                // Copies the search options into a repository-level view, collecting the object
                // type ids of every mapped object type name as the relevant types.
                this.RepositoryIndexerOptionsCbn = new RepositoryIndexerOptions()
                {
                    IndexInfo = this.indexInfo,
                    IndexAccessControlLists = this.searchIndexOptionsCbn.Value.IndexAccessControlLists,
                    PartitioningRule = this.searchIndexOptionsCbn.Value.GetPartitioningRule(),
                    SearchEngineOptions = this.searchIndexOptionsCbn.Value.SearchEngineOptions.ToSearchEngineOptions(indexInfo.ExternalRepository),
                    RelevantObjectTypes = new IntegerCollection(
                        (from ot in this.mappedDeclaration.ObjectTypeNameMap
                         select ot.Value.ObjectTypeId).ToList()),
                };
            }
            else
            {
                this.RepositoryIndexerOptionsCbn = null;
            }
        }

        /// <summary>
        /// Answers only yes or no: UInt32.MaxValue or 0, whatever the threshold. Under indexingLock
        /// it checks, in order, the queued modifications and destructions allowed by the request
        /// flags, a pending crawler task, whether ResumeNts had to restart the crawl, and the
        /// crawler itself. The ResumeNts call can move or reset the crawler as a side effect.
        /// </summary>
        public virtual uint HasMoreObjects(IndexingRequest request, uint threshold)
        {
            // Only incremental, metadata-change and undefined timestamps are accepted; null or
            // server-specific ones are rejected here.
            if (IsTimestampValid(request.LastVersion) == false)
                throw new ArgumentException($"Invalid logical timestamp type: {request.LastVersion?.TimestampType}.", nameof(request));

            TestConnectionAvailability();

            // Applied before any timestamp comparison, so a request stamped ahead of the local
            // clock is pulled back first.
            request = AdjustForServerClockSkew(request);

            bool hasMoreObjects = false;
            lock (indexingLock)
            {
                stopToken.ThrowIfCancellationRequested();

                lock (quickIndexLock)
                {
                    IndexingRequestFlags modificationRequestFlags = request.ControlFlags;

                    if (hasMoreObjects == false && modificationRequestFlags.AcceptModifications == true &&
                        updateQuickly.Count > 0)
                    {
                        hasMoreObjects = true;
                    }

                    if (hasMoreObjects == false && modificationRequestFlags.AcceptDestructions == true &&
                        removeQuickly.Count > 0)
                    {
                        hasMoreObjects = true;
                    }
                }

                if (hasMoreObjects == false && crawlerTask != null)
                {
                    hasMoreObjects = true;
                }

                if (hasMoreObjects == false)
                {
                    // A restart means a full crawl begins from the first position, which counts as
                    // more objects.
                    hasMoreObjects = ResumeNts(request) == ResumeOutcome.Restarted;
                }

                if (hasMoreObjects == false && Crawler.HasMoreObjectsForRequest(request) == true)
                {
                    hasMoreObjects = true;
                }
            }

            return (hasMoreObjects == true) ? UInt32.MaxValue : 0;
        }

        /// <summary>
        /// Resolves the request to a task via ResumeIndexing, waits for it, reports its errors and
        /// then, under indexingLock, either prefetches the next batch keyed by the returned
        /// timestamp or clears the task. A caller that passes LastSeenVersion back unchanged finds
        /// that prefetched task still valid and continues without re-reading the position.
        /// </summary>
        public IndexingResults<TResultObject> GetNextBatch(IndexingRequest request, TAdditionalParameters customParameters)
        {
            if (IsTimestampValid(request.LastVersion) == false)
                throw new ArgumentException($"Invalid logical timestamp type: {request.LastVersion?.TimestampType}.", nameof(request));

            TestConnectionAvailability();

            request = AdjustForServerClockSkew(request);

            ResumeIndexing(request, customParameters);

            Task<CrawlingResults> taskCapture = crawlerTask;
            if (taskCapture == null)
                throw new InvalidOperationException("Crawler state not initialized");

            CrawlingResults results = null;
            try
            {
                // Waits with stopToken, so a stop returns promptly even while the worker task is
                // still running.
                taskCapture.Wait(stopToken);
                results = taskCapture.Result;
            }
            catch (OperationCanceledException)
            {
                // On a stop, the request's own timestamp is echoed back with Unavailable, so the
                // caller's position does not advance.
                results = new CrawlingResults(request.LastVersion) { DataAvailability = IndexerDataAvailability.Unavailable };
            }
            catch (Exception e)
            {
                // Other failures are rethrown with the inner exception cleaned, so the server sees
                // the worker's actual error rather than the wrapper.
                throw new Exception(
                        string.Format(ErrorStrings.ExtRepIndexingFailed, RepositoryConnectionId, Host.GetVaultGuid()),
                        CrossDomainException.Clean(e.InnerException));
            }

            if (ShouldReportError(ErrorReportingLevel.LoggingLevelAllErrorsWarnings) == true)
            {
                IEnumerable<Exception> errorsToReport;
                // With a limit of, say, 5 and 8 collected errors, only the first 5 are reported
                // and the warning below follows. The worker itself already stops collecting once
                // the limit is reached.
                if (this.ErrorLimitInOneBatch == -1)
                    errorsToReport = results.Errors;
                else
                    errorsToReport = results.Errors.Take(this.ErrorLimitInOneBatch);

                foreach (var error in errorsToReport)
                {
                    Host.ApplicationHost.ErrorReporter.ReportError(
                        Host.GetConnectionFullNameAndId(RepositoryConnectionId),
                        new ApplicationException(
                            string.Format(ErrorStrings.ExtRepIndexingFailedMsg, RepositoryConnectionId, Host.GetVaultGuid(), error.Message), error));
                }

                if (CanReportErrorTs(results.Errors.Count) == false)
                {
                    Host.ApplicationHost.ErrorReporter.ReportWarning(
                        Host.GetConnectionFullNameAndId(RepositoryConnectionId),
                        string.Format(ErrorStrings.TooManyErrorsInIndexing, RepositoryConnectionId, Host.GetVaultGuid()));
                }
            }

            lock (indexingLock)
            {
                // The next request keeps the original request's parameters and swaps in the
                // timestamp this batch ended at, matching what the caller will send next.
                IndexingRequest nextBatchRequest = new IndexingRequest(request, results.TimestampAfterCrawling);

                // Prefetching starts the next worker task before the caller asks, so the next
                // GetNextBatch usually only has to wait for it.
                if (stopToken.IsCancellationRequested == false && Crawler.HasMoreObjectsForRequest(nextBatchRequest) == true)
                {
                    StartNextBatchNts(nextBatchRequest, customParameters);
                }
                else
                {
                    ResetCrawlerTaskNts();
                }
            }

            return new IndexingResults<TResultObject>
            {
                Results = results.Results,
                LastSeenVersion = results.TimestampAfterCrawling,
                DataAvailability = results.DataAvailability
            };
        }

        /// <summary>
        /// The level passed in is compared with the configured level by enum order. Without
        /// options, every level at or above LoggingLevelAllErrorsWarnings passes.
        /// </summary>
        private bool ShouldReportError(ErrorReportingLevel errorReportingLevel)
        {
            if (searchIndexOptionsCbn == null)
                return errorReportingLevel >= ErrorReportingLevel.LoggingLevelAllErrorsWarnings;
            else
                return errorReportingLevel >= searchIndexOptionsCbn.Value.ErrorReportingLevel;
        }

        /// <summary>
        /// Queues event changes for the next batches. Additions and updates are keyed by their
        /// current identity; removals, and the old identity of renamed objects, are keyed by their
        /// original identity. Indexers are notified after the lock is released whenever a queue is
        /// non-empty, even if this event added nothing new.
        /// </summary>
        public void HandleObjectsChangedEvent(ObjectEventArgs args)
        {
            if (searchIndexOptionsCbn != null &&
                this.searchIndexOptionsCbn.Value.ReactToChangesInObjects == false)
            {
                return;
            }

            // One timestamp is shared by all changes in this event; it later orders the draining,
            // oldest first.
            DateTime timestamp = timestampSource.GetTimestamp();

            bool newAndModifiedChanged = false;
            bool deletedChanged = false;
            lock (quickIndexLock)
            {
                foreach (ConnectorCallResult newObject in args.NewObjects)
                {
                    // Handle object adds/updates
                    TryAddObjectToCollectedList(updateQuickly, newObject.CurrentObjectVersionIdentity, newObject, timestamp);
                }

                foreach (ConnectorCallResult updatedObject in args.UpdatedObjects)
                {
                    // Handle object adds/updates
                    TryAddObjectToCollectedList(updateQuickly, updatedObject.CurrentObjectVersionIdentity, updatedObject, timestamp);

                    // If the identity has changed, we need to handle the deletion on the metadata side as well
                    if (updatedObject.HasIdentityChanged == true)
                    {
                        // Handle object deletes for identity updates
                        TryAddObjectToCollectedList(removeQuickly, updatedObject.OriginalObjectVersionIdentity, updatedObject, timestamp);
                    }
                }

                foreach (ConnectorCallResult removedObject in args.RemovedObjects)
                {
                    TryAddObjectToCollectedList(removeQuickly, removedObject.OriginalObjectVersionIdentity, removedObject, timestamp);
                }

                // Read under the lock, so the notification decision matches the queue state at
                // that moment.
                newAndModifiedChanged = updateQuickly.Any();
                deletedChanged = removeQuickly.Any();
            }

            if (newAndModifiedChanged == true)
            {
                Host.NotifyIndexers(indexInfo, IndexerEventType.IncrementalChangesAvailable);
            }

            if (deletedChanged == true)
            {
                Host.NotifyIndexers(indexInfo, IndexerEventType.IncrementalDestructionsAvailable);
            }
        }

        /// <summary>
        /// Only signals; running work notices it at its next stopToken check, and later calls throw
        /// OperationCanceledException.
        /// </summary>
        public void CancelIndexing()
        {
            cancelToken.Cancel();
        }

        /// <summary>
        /// Hook run on the worker task with the merged batch just before it is returned. An
        /// exception here faults the task, and GetNextBatch rethrows it as an indexing failure.
        /// </summary>
        protected virtual void VerifyBatch(IList<TResultObject> results)
        {

        }

        //Serve next batch of objects (push logic)
        private void ResumeIndexing(IndexingRequest request, TAdditionalParameters customParameters)
        {
            // All crawler moves and task swaps happen under indexingLock, so concurrent callers
            // cannot interleave position changes.
            lock (indexingLock)
            {
                stopToken.ThrowIfCancellationRequested();

                switch (request.LastVersion.TimestampType)
                {
                    // An undefined timestamp always starts a full crawl from the first position.
                    case LogicalTimestampType.Undefined:
                        StartNts();
                        break;
                    case LogicalTimestampType.IncrementalLogicalTimestampTag:
                    case LogicalTimestampType.MetadataChangesLogicalTimestampTag:
                        ResumeNts(request);
                        break;
                    case LogicalTimestampType.ServerSpecific:
                    default:
                        throw new ArgumentException(string.Format("Unkown format {0}.", request.LastVersion.TimestampType.ToString()));
                }

                // If ResumeNts found a matching prefetched task, it is reused; otherwise a task is
                // started for this exact request.
                if (crawlerTask == null)
                    StartNextBatchNts(request, customParameters);
            }
        }

        /// <summary>
        /// Resumed keeps the current task, CrawlerPositionReset moves the crawler to the position
        /// encoded in the timestamp, and Restarted begins again from the first position.
        /// </summary>
        private enum ResumeOutcome
        {
            Resumed,
            CrawlerPositionReset,
            Restarted,
        }
        //Check consistency of the current crawler status
        private ResumeOutcome ResumeNts(IndexingRequest request)
        {
            stopToken.ThrowIfCancellationRequested();

            var requestTimestamp = request.LastVersion;
            if (requestTimestamp.IsBaseline(LogicalTimestampType.IncrementalLogicalTimestampTag) == false)
            {
                if (requestTimestamp.TimestampType == LogicalTimestampType.ServerSpecific)
                    throw new ArgumentException(ErrorStrings.InvalidIndexingRequest, nameof(request));

                if (IsCurrentTaskValidNts(request) == false)
                {
                    string logicalTimestampAsString = requestTimestamp.GetTimestampAsString();
                    // The timestamp string is the JSON IndexingState produced by
                    // GetLogicalTimestampNts, which carries the crawler position.
                    IndexingState indexingState = JsonUtilities.FromJSON<IndexingState>(logicalTimestampAsString);

                    if (IsCompatible(indexingState) == true)
                    {
                        // The old task belongs to a different request, so it is dropped before the
                        // crawler is repositioned underneath it.
                        ResetCrawlerTaskNts();

                        if (Crawler.MoveToPosition(indexingState.CrawlerPosition) == true)
                            return ResumeOutcome.CrawlerPositionReset;
                    }
                }
                else
                {
                    return ResumeOutcome.Resumed;
                }
            }

            StartNts();
            return ResumeOutcome.Restarted;
        }

        //Initialize the state of crawler
        private void StartNts()
        {
            stopToken.ThrowIfCancellationRequested();
            Crawler.MoveToFirstPosition();
            ResetCrawlerTaskNts();
            PreviousParameters = default(TAdditionalParameters);
        }

        //Process next batch of objects
        private void StartNextBatchNts(IndexingRequest request, TAdditionalParameters customParameters)
        {
            stopToken.ThrowIfCancellationRequested();

            // Parameters may not change within one crawl; the first batch after StartNts sets
            // them.
            if (this.PreviousParameters != null && PreviousParameters.Equals(customParameters) == false)
                throw new ArgumentException(ErrorStrings.IndexerParametersChanged);

            this.PreviousParameters = customParameters;

            currentTaskRequest = request;

            uint requestedObjects = customParameters.RequestedObjects;
            // Exceptions thrown inside the worker are passed through CrossDomainExceptionStorage
            // so they can be surfaced across the host boundary.
            Task<CrawlingResults> task = Task.Factory.StartNew(() => CrossDomainExceptionStorage.Local.Capture(() =>
            {
                // The starting point carries the request timestamp. Each merge only moves forward
                // in CreatedAtUtc, which is why the request is skew-adjusted first.
                CrawlingResults results = new CrawlingResults(request.LastVersion)
                { DataAvailability = IndexerDataAvailability.Unavailable };

                CrawlingResults quickUpdateResults = GetResultsFromQuickIndexing(request, customParameters);
                if (quickUpdateResults != null)
                {
                    results.MergeFrom(quickUpdateResults);
                }

                if (results.Results.Count < requestedObjects)
                {
                    CrawlingResults crawlerResults = GetResultsFromCrawler(request, requestedObjects - (uint)(results.Results.Count), customParameters);
                    if (crawlerResults != null)
                    {
                        results.MergeFrom(crawlerResults);
                    }
                }
                VerifyBatch(results.Results);
                return results;
            }), stopToken);

            crawlerTask = task;
        }

        /// <summary>
        /// Drains the change queues only if the task is still the current one. Modifications use
        /// the budget first and deletions get what is left; for example, 100 requested with 60
        /// queued modifications leaves 40 for deletions. Returns null when nothing converted and no
        /// error occurred, so the caller keeps its own timestamp.
        /// </summary>
        private CrawlingResults GetResultsFromQuickIndexing(IndexingRequest request, TAdditionalParameters customParameters)
        {
            // RequestedObjects is unsigned, so it is clamped to Int32.MaxValue before being used
            // as a count.
            int requestedObjects = (int)(customParameters.RequestedObjects > Int32.MaxValue ? Int32.MaxValue : customParameters.RequestedObjects);
            LogicalTimestamp updatedTs = request.LastVersion;
            IndexerDataAvailability dataAvailability = IndexerDataAvailability.Unavailable;

            QuickUpdateResult quickIndexedChanges = null;
            QuickUpdateResult quickIndexedDeletions = null;
            lock (indexingLock)
            {
                lock (quickIndexLock)
                {
                    if (IsCurrentTaskValidNts(request) == true)
                    {
                        IndexingRequestFlags requestFlags = customParameters.ControlFlags;

                        if (requestFlags.AcceptModifications == true)
                        {
                            quickIndexedChanges = CaptureForQuickIndexingNts(requestedObjects, updateQuickly);
                            if (quickIndexedChanges != null)
                            {
                                requestedObjects -= quickIndexedChanges.CapturedObjects.Count;
                                // The timestamp advances to the last capture; when deletions are
                                // captured too, their later timestamp wins.
                                updatedTs = quickIndexedChanges.TimestampAfterCapture;
                            }
                        }

                        if (requestFlags.AcceptDestructions == true)
                        {
                            quickIndexedDeletions = CaptureForQuickIndexingNts(requestedObjects, removeQuickly);
                            if (quickIndexedDeletions != null)
                            {
                                updatedTs = quickIndexedDeletions.TimestampAfterCapture;
                            }
                        }
                    }
                }
            }

            //Perform conversion async
            List<TResultObject> forResults = new List<TResultObject>();
            List<Exception> errors = new List<Exception>();
            try
            {
                if (quickIndexedChanges != null && quickIndexedChanges.Any())
                {
                    forResults.AddRange(ConvertToIndexerResults(
                        partition.Accept(quickIndexedChanges.CapturedObjects.Select(r => r.CurrentObjectVersionIdentity))
                        .ToList(),
                        quickIndexedChanges.TimestampAfterCapture,
                        customParameters));
                }

                if (quickIndexedDeletions != null && quickIndexedDeletions.Any())
                {
                    forResults.AddRange(
                        ConvertToRemovedIndexerResults(
                            partition.Accept(quickIndexedDeletions.CapturedObjects).ToList(),
                            quickIndexedDeletions.TimestampAfterCapture,
                            customParameters));
                }
            }
            catch (OperationCanceledException)
            {
                //Ignore silently. Some results may have already been added to the collection.
            }
            catch (Exception e)
            {
                // Only one exception can be caught here, so the check mainly matters for a limit
                // of 0, which then records nothing.
                if (CanReportErrorTs(errors.Count) == true)
                {
                    errors.Add(CrossDomainException.Clean(e));
                }
            }

            if (forResults.Any() || errors.Any())
            {
                //"One or more objects is available" flag is not merged 
                if (forResults.Any())
                    dataAvailability = IndexerDataAvailability.OneOrMoreObjectsAvailable;

                return new CrawlingResults(updatedTs)
                {
                    Results = forResults,
                    Errors = errors,
                    DataAvailability = dataAvailability
                };
            }

            return null;
        }

        /// <summary>
        /// Removes up to requestedObjects entries, oldest capture time first, and returns them with
        /// a timestamp taken after the removal. An empty queue gives null; a budget of 0 gives an
        /// empty capture but still a fresh timestamp. Callers hold both locks.
        /// </summary>
        private QuickUpdateResult CaptureForQuickIndexingNts(int requestedObjects,
            Dictionary<ObjectIdentity, QuickUpdateCapture> quickIndexCollection)
        {
            if (quickIndexCollection.Count == 0)
                return null;

            //Explicitly capture the timestamp before capturing changes - otherwise the indexing may finish without including objects 
            //that have been changed but not yet crawled by us
            GetLogicalTimestampNts();

            List<ConnectorCallResult> capturedObjects = new List<ConnectorCallResult>();
            foreach (var item in quickIndexCollection
                .OrderBy(o => o.Value.Timestamp)
                .Take(requestedObjects)
                .ToList())
            {
                quickIndexCollection.Remove(item.Key);
                capturedObjects.Add(item.Value.Capture);
            }

            //Needed for timestamp correctness
            timestampSource.SleepResolutionTick();

            //Explicitly capture the timestamp after capturing changes - subsequent call to getting the timestamp may result in some events included within the timestamp being 
            //thrown away by the server.
            LogicalTimestamp updatedTimestamp = GetLogicalTimestampNts();

            return new QuickUpdateResult()
            {
                TimestampAfterCapture = updatedTimestamp,
                CapturedObjects = capturedObjects
            };
        }

        /// <summary>
        /// Repeatedly asks the crawler for the remaining count until the request is filled, the
        /// crawler is exhausted, the task is replaced or a stop occurs. Every successful step
        /// records a timestamp at the crawler's new position, and results convert outside
        /// indexingLock.
        /// </summary>
        private CrawlingResults GetResultsFromCrawler(IndexingRequest request, uint requestedObjects, TAdditionalParameters customParameters)
        {
            if (requestedObjects > Int32.MaxValue) throw new ArgumentException();

            IndexerDataAvailability dataAvailability = IndexerDataAvailability.Unavailable;
            List<TResultObject> results = new List<TResultObject>();
            List<Exception> errors = new List<Exception>();
            bool hasMoreObjects = false;
            LogicalTimestamp updatedTs = request.LastVersion;

            // Bounds consecutive failures: a limit of 5 allows 50 retries in a row, and without a
            // positive limit the requested count is used. A success resets the counter.
            int maxChancesLimit = (ErrorLimitInOneBatch > 0) ? ErrorLimitInOneBatch * 10 : (int)requestedObjects;
            int currentErrorsInBatch = 0;
            do
            {
                hasMoreObjects = false;
                try
                {
                    CrawlerResponse response = new CrawlerResponse();
                    LogicalTimestamp updatedBatchTs = null;

                    lock (indexingLock)
                    {
                        stopToken.ThrowIfCancellationRequested();
                        if (IsCurrentTaskValidNts(request) == false)
                        {
                            // Another request has taken over the crawler, so this worker stops
                            // without moving it further.
                            break;
                        }

                        if (Crawler.HasMoreObjectsForRequest(request) == true)
                            response = Crawler.GetNextBatchForRequest(request, (int)requestedObjects - results.Count);

                        timestampSource.SleepResolutionTick();

                        updatedBatchTs = GetLogicalTimestampNts();

                        // Read under the same lock as the timestamp, so the loop decision matches
                        // the recorded position.
                        hasMoreObjects = Crawler.HasMoreObjectsForRequest(request);
                    }

                    List<TResultObject> forNotification = new List<TResultObject>();
                    if (response.NewAndModifiedObjects.Any())
                    {
                        var converted = ConvertToIndexerResults(
                            partition.Accept(response.GetUniqueNewAndModifiedObjects()).ToList(), updatedBatchTs, customParameters);
                        results.AddRange(converted);

                        //Do not notify on objects that are not in the destination batch - unless crawling iteration
                        if (response.Iteration == CrawlerResponse.CrawlerIteration.Crawling)
                        {
                            forNotification.AddRange(converted);
                        }
                    }

                    if (response.RemovedObjects.Any())
                    {
                        var removed = ConvertToRemovedIndexerResults(
                            partition.Accept(response.GetRemovedObjectsAsCallResults(mappedDeclaration, RepositoryConnectionId)).ToList(),
                            updatedBatchTs, customParameters);
                        results.AddRange(removed);
                        forNotification.AddRange(removed);
                    }

                    var hostCapture = this.Host;
                    var stopTokenCapture = this.stopToken;
                    if (notifyChangesToServer == true && forNotification.Any() && hostCapture != null)
                    {
                        stopTokenCapture.ThrowIfCancellationRequested();
                        var externalRepository = this.RepositoryConnectionId;

                        //Notify asynchronously to indicate object change
                        Task.Factory.StartNew(() =>
                        {
                            hostCapture.NotifyObjectsChangedInRepository(
                                forNotification.Select(i => i.ObjectIdentity.ToObjId(mappedDeclaration, externalRepository)).ToList());
                        }).ContinueWith((resultingTask) =>
                        {
                            if (stopTokenCapture.IsCancellationRequested) return;

                            hostCapture.ApplicationHost.ErrorReporter.ReportError(
                                hostCapture.GetConnectionFullNameAndId(externalRepository), resultingTask.Exception);
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }

                    // The batch timestamp is committed only after conversion succeeds, so a
                    // conversion failure leaves the earlier position in effect.
                    updatedTs = updatedBatchTs;
                    currentErrorsInBatch = 0;
                }
                catch (OperationCanceledException)
                {
                    hasMoreObjects = false;
                }
                catch (Exception e)
                {
                    if (CanReportErrorTs(errors.Count) == true)
                    {
                        errors.Add(CrossDomainException.Clean(e));
                    }
                    hasMoreObjects = false;

                    // Retrying continues only while the crawler still has objects. When it has
                    // none left, the current position is committed, and the erroring objects are
                    // retried when the next batch is requested.
                    if (currentErrorsInBatch < maxChancesLimit)
                    {
                        lock (indexingLock)
                        {
                            if (IsCurrentTaskValidNts(request) == true)
                            {
                                hasMoreObjects = Crawler.HasMoreObjectsForRequest(request); //Attempt another retry 
                                if (hasMoreObjects == false)
                                {
                                    updatedTs = GetLogicalTimestampNts(); //Ok to commit the positions of error object - retry when next batch is requested
                                }
                            }
                        }
                    }
                    else
                    {
                        Host.ApplicationHost.ErrorReporter.ReportError(Host.GetConnectionFullNameAndId(RepositoryConnectionId),
                            string.Format(ErrorStrings.RetryLimitExceededInIndexing, maxChancesLimit, RepositoryConnectionId, Host.GetVaultGuid()));

                        //Skip batch by updating logical timestamp
                        lock (indexingLock)
                        {
                            if (IsCurrentTaskValidNts(request) == true)
                            {
                                updatedTs = GetLogicalTimestampNts();
                            }
                        }
                    }

                    currentErrorsInBatch++;
                }

            } while (results.Count < requestedObjects && hasMoreObjects == true);

            if (results.Any())
            {
                dataAvailability = IndexerDataAvailability.OneOrMoreObjectsAvailable;
            }

            return new CrawlingResults(updatedTs)
            {
                Results = results,
                Errors = errors,
                DataAvailability = dataAvailability
            };
        }

        /// <summary>
        /// Encodes the crawler position as version 2 JSON state, the only version IsCompatible
        /// accepts, and stamps it with the local high-resolution time. A null position throws.
        /// Callers must hold indexingLock so the position is stable.
        /// </summary>
        private LogicalTimestamp GetLogicalTimestampNts()
        {
            string positionStr = Crawler.GetCurrentPositionAsString();
            if (positionStr == null) throw new Exception(String.Format("Crawler position must not be null. External repository: {0}.", RepositoryConnectionId));

            string serializedIndexingState = JsonUtilities.ToJSON<IndexingState>(new IndexingState() 
            { 
                Version = 2, 
                CrawlerPosition = positionStr 
            });
            return new LogicalTimestamp(
                new LogicalTimestampString()
                {
                    CreatedAtUtc = timestampSource.GetTimestamp(),
                    Timestamp = serializedIndexingState
                });
        }

        /// <summary>
        /// Resets the current crawler task and processed batch request
        /// </summary>
        private void ResetCrawlerTaskNts()
        {
            crawlerTask = null;
            currentTaskRequest = null;
        }

        /// <summary>
        /// Strict comparison means a request whose timestamp differs in any respect does not reuse
        /// the prefetched task.
        /// </summary>
        private bool IsCurrentTaskValidNts(IndexingRequest request)
        {
            return currentTaskRequest != null &&
                currentTaskRequest.Equals(request, LogicalTimestamp.TimestampComparison.Strict);
        }

        /// <summary>
        /// Allows a record while fewer than the limit have been collected, or always when the limit
        /// is -1; for example, a limit of 3 permits counts 0, 1 and 2.
        /// </summary>
        private bool CanReportErrorTs(int collectedErrors)
        {
            //Treat current invocation
            if (ErrorLimitInOneBatch == -1 || collectedErrors < ErrorLimitInOneBatch)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One batch in progress: converted results, collected errors, the timestamp to return and
        /// the availability flag.
        /// </summary>
        private class CrawlingResults
        {
            internal CrawlingResults(LogicalTimestamp timestampAfterCrawling)
            {
                if (timestampAfterCrawling == null) throw new ArgumentNullException();

                Results = new List<TResultObject>();
                Errors = new List<Exception>();
                TimestampAfterCrawling = timestampAfterCrawling;
                DataAvailability = default(IndexerDataAvailability);
            }

            internal List<TResultObject> Results { get; set; }
            internal IReadOnlyList<Exception> Errors { get; set; }
            internal LogicalTimestamp TimestampAfterCrawling { get; private set; }
            internal IndexerDataAvailability DataAvailability { get; set; }

            /// <summary>
            /// Requires the incoming timestamp to be no older by CreatedAtUtc, takes over its
            /// timestamp and availability, and joins the errors. Results are merged per object id:
            /// an existing result survives only if the incoming one for the same id has a lower
            /// SortKey, otherwise the incoming one replaces it. For example, existing A with key 5
            /// against incoming A with key 7 keeps the incoming A.
            /// </summary>
            internal void MergeFrom(CrawlingResults resultsToMerge)
            {
                if (TimestampAfterCrawling.Value.String.CreatedAtUtc > resultsToMerge.TimestampAfterCrawling.Value.String.CreatedAtUtc)
                    throw new ArgumentException();

                List<Exception> mergedList = new List<Exception>();
                mergedList.AddRange(this.Errors);
                mergedList.AddRange(resultsToMerge.Errors);

                this.Errors = mergedList;
                TimestampAfterCrawling = resultsToMerge.TimestampAfterCrawling;
                DataAvailability = resultsToMerge.DataAvailability;

                if (Results.Any() == false)
                {
                    this.Results = resultsToMerge.Results;
                }
                else
                {
                    var resultsIndexes = CreateIndexMapping(resultsToMerge.Results);
                    var updateResults = new List<TResultObject>();

                    foreach (var result in Results)
                    {
                        int indexInMergedResults = 0;
                        if (resultsIndexes.TryGetValue(result.ObjectIdentity.Id, out indexInMergedResults) == true)
                        {
                            // Only the first incoming entry for an id is compared, because
                            // CreateIndexMapping stores the first index.
                            if (resultsToMerge.Results[indexInMergedResults].ObjectIdentity.SortKey < result.ObjectIdentity.SortKey)
                            {
                                updateResults.Add(result);
                                resultsIndexes.Remove(result.ObjectIdentity.Id);
                            }
                        }
                        else
                        {
                            updateResults.Add(result);
                        }
                    }

                    foreach (var incomingResult in resultsToMerge.Results)
                    {
                        // Remove succeeds once per id, so each id still mapped contributes exactly
                        // one incoming result and duplicates are dropped.
                        if (resultsIndexes.Remove(incomingResult.ObjectIdentity.Id) == true)
                            updateResults.Add(incomingResult);
                    }

                    this.Results = updateResults;
                }
            }

            private static Dictionary<string, int> CreateIndexMapping(IList<TResultObject> forMapping)
            {
                Dictionary<string, int> indexMapping = new Dictionary<string, int>();
                for (int i = 0; i < forMapping.Count; i++)
                {
                    TResultObject obj = forMapping[i];
                    if (indexMapping.ContainsKey(obj.ObjectIdentity.Id) == false)
                    {
                        indexMapping[obj.ObjectIdentity.Id] = i;
                    }
                }

                return indexMapping;
            }
        }

        /// <summary>
        /// A queued change together with the local time it was recorded, which orders draining
        /// oldest first.
        /// </summary>
        private class QuickUpdateCapture
        {
            public QuickUpdateCapture(ConnectorCallResult capture, DateTime timestamp)
            {
                this.Capture = capture;
                this.Timestamp = timestamp;
            }
            public ConnectorCallResult Capture { get; private set; }
            public DateTime Timestamp { get; private set; }
        }

        private class QuickUpdateResult
        {
            public LogicalTimestamp TimestampAfterCapture { get; set; }
            public IReadOnlyList<ConnectorCallResult> CapturedObjects { get; set; }

            public bool Any()
            {
                return CapturedObjects.Any();
            }
        }

        /// <summary>
        /// Adds an entry when the key is new. Otherwise it replaces the entry only if the new
        /// identity's SortKey is greater than the queued one's, using the current identity or, when
        /// that is null, the original. Replacement also refreshes the capture time, which moves the
        /// entry later in the draining order.
        /// </summary>
        private void TryAddObjectToCollectedList(
            Dictionary<ObjectIdentity, QuickUpdateCapture> dictionary,
            ObjectVersionIdentity versionIdentity,
            ConnectorCallResult newObject,
            DateTime captureTime)
        {
            QuickUpdateCapture existing = null;
            if (dictionary.TryGetValue(versionIdentity, out existing) == false)
            {
                dictionary.Add(versionIdentity, new QuickUpdateCapture(newObject, captureTime));
            }
            else
            {
                long originalSortKey = ((existing.Capture.CurrentObjectVersionIdentity != null) ? existing.Capture.CurrentObjectVersionIdentity.SortKey : existing.Capture.OriginalObjectVersionIdentity.SortKey);
                if (versionIdentity.SortKey > originalSortKey)
                {
                    dictionary[versionIdentity] =
                        new QuickUpdateCapture(newObject, captureTime);
                }
            }
        }

        /// <summary>
        /// Only incremental and metadata-change timestamps are checked. One ahead of the local
        /// clock produces a warning and is rebuilt one minute before local now, so a timestamp five
        /// minutes ahead becomes one minute behind. This keeps MergeFrom's ordering check from
        /// rejecting the local timestamps that follow.
        /// </summary>
        private IndexingRequest AdjustForServerClockSkew(IndexingRequest request)
        {
            LogicalTimestamp timestamp = request.LastVersion;
            DateTime requestTs;
            switch (timestamp.TimestampType)
            {
                case LogicalTimestampType.IncrementalLogicalTimestampTag:
                case LogicalTimestampType.MetadataChangesLogicalTimestampTag:
                    requestTs = timestamp.Value.String.CreatedAtUtc;
                    break;
                default:
                    //No point for adjustments
                    return request;
            }

            DateTime currentTime = timestampSource.GetTimestamp();

            if (requestTs > currentTime)
            {
                Host.ApplicationHost.ErrorReporter.ReportWarning(Host.GetConnectionFullNameAndId(RepositoryConnectionId), ErrorStrings.ServerClockSkewDetectedInIndexing);
                LogicalTimestamp adjusted = new LogicalTimestamp(timestamp);
                adjusted.Value.String.CreatedAtUtc = currentTime.AddMinutes(-1);

                return new IndexingRequest(request, adjusted);
            }

            return request;
        }
        /// <summary>
        /// Null and server-specific timestamps fail; undefined passes and later means a fresh
        /// crawl.
        /// </summary>
        private static bool IsTimestampValid(LogicalTimestamp timestamp)
        {
            return timestamp != null &&
                (timestamp.TimestampType == LogicalTimestampType.IncrementalLogicalTimestampTag
                || timestamp.TimestampType == LogicalTimestampType.MetadataChangesLogicalTimestampTag
                || timestamp.TimestampType == LogicalTimestampType.Undefined);
        }

        /// <summary>
        /// A stored state that fails this check makes ResumeNts restart the crawl instead of
        /// resuming it.
        /// </summary>
        private static bool IsCompatible(IndexingState indexingState)
        {
            if (indexingState.CrawlerPosition == null) return false;

            if (indexingState.Version != 2) return false;

            return true;
        }

        /// <summary>
        /// Test that external repository connection (and hence the underlying connector) is available.
        /// </summary>
        private void TestConnectionAvailability()
        {
            // The returned connection is not used; only the lookup's side effects matter here.
            Host.GetConnection(this.RepositoryConnectionId);
        }

        /// <summary>
        /// Cancels and detaches the task under indexingLock, then waits outside it, because the
        /// worker takes indexingLock itself and would block forever otherwise. Exceptions from the
        /// wait are discarded, after which the token sources, crawler and task are disposed.
        /// Crawler and Host are nulled on both dispose paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;

            if (disposing)
            {
                Task<CrawlingResults> taskCapture;
                lock (indexingLock)
                {
                    if (cancelToken.IsCancellationRequested == false)
                        cancelToken.Cancel();

                    taskCapture = crawlerTask;
                    crawlerTask = null;
                }

                if (taskCapture != null)
                {
                    try
                    {
                        taskCapture.Wait();
                    }
                    catch (Exception) { } //Ignore exceptions from here.
                }
                stopTokenSource.Dispose();
                cancelToken.Dispose();

                if (Crawler != null) Crawler.Dispose();

                if (taskCapture != null) taskCapture.Dispose();
            }

            Crawler = null;

            Host = null;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
