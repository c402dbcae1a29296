using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// The server's operations on external objects. Each groups the object versions by connection
    /// and calls the connector through a session of the call's user; it answers the results of the
    /// objects that succeeded and the first error of the others, and raises the connection's events.
    /// </summary>
    public sealed partial class RepositoryConnectorHost
    {
        public void DeleteObjects(CallContext ctx, ObjVerCollection objVers, bool destroyPermanently, bool cancellable, ref IEnumerable<ExtObjectInfo> results, ref Exception error)
        {
            results = this.ForEachConnection(ctx, objVers, false, (session, objects) => session.DeleteObjects(objects, destroyPermanently),
                (objVer, objId, data) => ToExtObjectInfo(objVer, objId, data, !destroyPermanently), ref error);
        }

        /// <summary>
        /// The undeleted objects are reported to the connection's listeners as new ones.
        /// </summary>
        public void UndeleteObjects(CallContext ctx, ObjVerCollection objVers, bool cancellable, ref IEnumerable<ExtObjectInfo> results, ref Exception error)
        {
            results = this.ForEachConnection(ctx, objVers, true, (session, objects) => session.UndeleteObjects(objects),
                (objVer, objId, data) => ToExtObjectInfo(objVer, objId, data, false), ref error);
        }

        public void LockObjects(CallContext ctx, ObjVerCollection objVers, bool cancellable, ref ObjVerCollection lockedObjVers, ref Exception error)
        {
            lockedObjVers = new ObjVerCollection(this.ForEachConnection(ctx, objVers, false, (session, objects) => session.LockObjects(objects), ToObjVer, ref error));
        }

        public void ReleaseLockForObjects(CallContext ctx, ObjVerCollection objVers, bool cancellable, ref ObjVerCollection releasedObjVers, ref Exception error)
        {
            releasedObjVers = new ObjVerCollection(this.ForEachConnection(ctx, objVers, false, (session, objects) => session.ReleaseLocks(objects), ToObjVer, ref error));
        }

        public void DiscardLockForObjects(CallContext ctx, ObjVerCollection objVers, bool force, bool cancellable, ref ObjVerCollection discardedObjVers, ref Exception error)
        {
            discardedObjVers = new ObjVerCollection(this.ForEachConnection(ctx, objVers, false, (session, objects) => session.DiscardLocks(objects, force), ToObjVer, ref error));
        }

        /// <summary>
        /// Calls the operation once per connection with that connection's objects, and gives the
        /// result of each object that succeeded. The first error is kept in error. The call results
        /// go to the connection's listeners (as new objects when restoring); a failed call, or one
        /// that failed objects, raises the connection's OperationFailed event.
        /// </summary>
        private List<T> ForEachConnection<T>(
            CallContext ctx,
            ObjVerCollection objVers,
            bool restoring,
            Func<IRepositorySession, IReadOnlyList<ObjectVersionIdentity>, IEnumerable<ObjectVersionDataResponse>> operation,
            Func<ObjVer, ObjID, ObjectVersionData, T> toResult,
            ref Exception error)
        {
            var results = new List<T>();
            var trap = new ErrorTrap();
            foreach (var group in objVers.GroupBy(o => o.RepositoryConnectionId))
            {
                List<ObjVer> requested = group.ToList();
                List<ObjectVersionIdentity> identities = requested.Select(o => o.ToIdentity()).ToList();
                try
                {
                    using (RepositoryConnectorContext context = this.GetContext(ctx, group.Key))
                    {
                        List<ObjectVersionDataResponse> responses;
                        try
                        {
                            responses = operation(context.Session, identities).ToList();
                        }
                        catch (Exception ex)
                        {
                            this.Events.RaiseOperationFailedEvent(group.Key, ex);
                            throw;
                        }
                        context.Close();

                        var callResults = new List<ConnectorCallResult>();
                        var failures = new List<Exception>();
                        for (int i = 0; i < responses.Count; i++)
                        {
                            ObjID objId = identities[i].ToObjId(context.MappedDeclaration, group.Key);
                            ErrorInfo failure = responses[i].Error;
                            callResults.Add(new ConnectorCallResult(objId, restoring ? null : identities[i], responses[i].Result?.Identity, responses[i].Successful, failure));
                            if (failure == null)
                            {
                                results.Add(toResult(requested[i], objId, responses[i].Result));
                            }
                            else
                            {
                                failures.Add(failure.Exception ?? failure.Type.CreateException(failure.Message));
                                trap.TrapError(failures.Last());
                            }
                        }
                        this.Events.RaiseObjectEvents(context, callResults);
                        if (failures.Any())
                        {
                            this.Events.RaiseOperationFailedEvent(group.Key, new AggregateConnectorException(new AggregateException(failures)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    trap.TrapError(ex);
                }
            }
            error = trap.Error;
            return results;
        }

        /// <summary>
        /// The state of an object after an operation: visible while it exists, if only as deleted.
        /// </summary>
        private static ExtObjectInfo ToExtObjectInfo(ObjVer requested, ObjID objId, ObjectVersionData data, bool deleted)
        {
            var objectLevelInfo = new ItemInfo { ObjID = objId, ItemFlags = new ItemFlags { IsDeleted = deleted } };
            return new ExtObjectInfo
            {
                ObjectVisible = data != null || deleted,
                ObjectLevelInfo = objectLevelInfo,
                LatestVisible = data != null,
                LatestObjectVersionInfo = data == null ? null : new ObjectVersionExWithProperties { ObjVer = ToObjVer(requested, objId, data), ObjectLevelInfo = objectLevelInfo },
                OriginalObjVer = requested
            };
        }

        private static ObjVer ToObjVer(ObjVer requested, ObjID objId, ObjectVersionData data)
        {
            return ToObjVer(objId, data.Identity);
        }
    }
}
