// Stand-in for a third-party repository connector: deleting, undeleting and locking a session's objects.
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication.Repository
{
    /// <summary>
    /// Deleting moves a file aside (its name + ".deleted"), undeleting brings it back, destroying
    /// removes it (or its deleted copy) for good. A lock is a file beside the object's (its name
    /// + ".lock") holding the account that locked it. Only an account may change objects.
    /// </summary>
    public partial class FolderSession
    {
        private const string DeletedSuffix = ".deleted";

        private const string LockSuffix = ".lock";

        public IEnumerable<ObjectVersionDataResponse> DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool destroyPermanently)
        {
            return this.Change(objects, path =>
            {
                if (destroyPermanently && File.Exists(path + DeletedSuffix))
                {
                    File.Delete(path + DeletedSuffix);
                    return null;
                }
                this.Unlock(path, false);
                if (destroyPermanently)
                {
                    File.Delete(path);
                }
                else
                {
                    File.Move(path, path + DeletedSuffix);
                }
                return null;
            });
        }

        public IEnumerable<ObjectVersionDataResponse> UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects)
        {
            return this.Change(objects, path =>
            {
                if (!File.Exists(path + DeletedSuffix))
                {
                    throw new ConnectorException(File.Exists(path) ? ErrorType.InvalidParameter : ErrorType.ObjectNotFound, "No deleted file " + Path.GetFileName(path));
                }
                File.Move(path + DeletedSuffix, path);
                return path;
            });
        }

        public IEnumerable<ObjectVersionDataResponse> LockObjects(IReadOnlyList<ObjectVersionIdentity> objects)
        {
            return this.Change(objects, path =>
            {
                string holder = LockHolder(Existing(path));
                if (holder != null && holder != this.Account)
                {
                    throw new AccessDeniedException(Path.GetFileName(path) + " is locked by " + holder);
                }
                File.WriteAllText(path + LockSuffix, this.Account);
                return path;
            });
        }

        public IEnumerable<ObjectVersionDataResponse> ReleaseLocks(IReadOnlyList<ObjectVersionIdentity> objects)
        {
            return this.DiscardLocks(objects, false);
        }

        public IEnumerable<ObjectVersionDataResponse> DiscardLocks(IReadOnlyList<ObjectVersionIdentity> objects, bool force)
        {
            return this.Change(objects, path =>
            {
                if (LockHolder(Existing(path)) == null)
                {
                    throw new ConnectorException(ErrorType.InvalidParameter, Path.GetFileName(path) + " is not locked");
                }
                this.Unlock(path, force);
                return path;
            });
        }

        /// <summary>
        /// Whether a file of a folder is an object, and not the stall mark, a deleted file or a lock.
        /// </summary>
        internal static bool IsObjectFile(string name)
        {
            return name != FolderConnection.StallFileName && !name.EndsWith(DeletedSuffix) && !name.EndsWith(LockSuffix);
        }

        /// <summary>
        /// Changes each object's file (the change gives the path of the file afterwards, null when
        /// it is gone); a connector error fails only that object.
        /// </summary>
        private IEnumerable<ObjectVersionDataResponse> Change(IReadOnlyList<ObjectVersionIdentity> objects, Func<string, string> change)
        {
            this.connection.Answer();
            if (this.Account == null)
            {
                throw new AccessDeniedException("An anonymous session cannot change objects");
            }
            return objects.Select(o =>
            {
                try
                {
                    return new ObjectVersionDataResponse(o, change(this.connection.PathOf(o)) != null ? this.ObjectData(o.Id) : null);
                }
                catch (ConnectorException ex)
                {
                    return new ObjectVersionDataResponse(o, new ErrorInfo(ex.ErrorType, ex.Message));
                }
            }).ToList();
        }

        /// <summary>
        /// Removes the lock of the file, if any: only the holder's, unless forced.
        /// </summary>
        private void Unlock(string path, bool force)
        {
            string holder = LockHolder(Existing(path));
            if (holder != null && holder != this.Account && !force)
            {
                throw new AccessDeniedException(Path.GetFileName(path) + " is locked by " + holder);
            }
            File.Delete(path + LockSuffix);
        }

        private static string Existing(string path)
        {
            return File.Exists(path) ? path : throw new ConnectorException(ErrorType.ObjectNotFound, "No file " + Path.GetFileName(path));
        }

        private static string LockHolder(string path)
        {
            return File.Exists(path + LockSuffix) ? File.ReadAllText(path + LockSuffix) : null;
        }
    }
}
