// Stand-in for a third-party repository connector: one user's session with a folder connection.
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SampleApplication.Repository
{
    /// <summary>
    /// A session of an account (null: anonymous) with a folder connection: the user's data, and
    /// the data of the objects (files, and the folders below the root, whose one version is their
    /// last write time) and of the folders.
    /// </summary>
    public partial class FolderSession : MarshalByRefObject, IRepositorySession
    {
        private static int opened;

        private readonly FolderConnection connection;

        private readonly string[] groups;

        public FolderSession(FolderConnection connection, string account, string[] groups)
        {
            this.connection = connection;
            this.Account = account;
            this.groups = groups;
            this.Number = Interlocked.Increment(ref opened);
        }

        /// <summary>
        /// Gets how many sessions were opened in this domain.
        /// </summary>
        public static int Opened => opened;

        /// <summary>
        /// Gets the session's number, in the order sessions were opened in this domain.
        /// </summary>
        public int Number { get; }

        public string Account { get; }

        public UserData GetCurrentUserData(UserDataRequest request)
        {
            this.connection.Answer();
            string name = this.Account ?? "anonymous";
            return new UserData
            {
                Identity = new Identity(name),
                UserInfo = new UserInfo { UserName = name },
                Memberships = new UserMemberships { UserGroups = this.groups.Select(g => new UserGroup { Identity = new Identity(g), Name = g }).ToList() }
            };
        }

        public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> identities, ObjectVersionDataRequest request)
        {
            this.connection.Answer();
            return identities.Select(i => this.Exists(i.Id)
                ? new ObjectVersionDataResponse(i, this.ObjectData(i.Id))
                : new ObjectVersionDataResponse(i, new ErrorInfo(ErrorType.ObjectNotFound, "No file " + i.Id))).ToList();
        }

        public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> identities, FolderDataRequest request)
        {
            this.connection.Answer();
            return identities.Select(i => Directory.Exists(this.connection.PathOf(i))
                ? new FolderDataResponse(i, this.FolderData(i.Id))
                : new FolderDataResponse(i, new ErrorInfo(ErrorType.FolderNotFound, "No folder " + i.Id))).ToList();
        }

        public FolderContents GetFolderContents(FolderIdentity folder, FolderContentsRequest request, ObjectVersionDataRequest objectRequest, FolderDataRequest folderRequest)
        {
            this.connection.Answer();
            string path = this.connection.PathOf(folder);
            if (!Directory.Exists(path))
            {
                throw new ConnectorException(ErrorType.FolderNotFound, "No folder " + folder.Id);
            }
            string prefix = folder.Id.TrimEnd('/') + "/";
            return new FolderContents
            {
                Folders = Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal).Select(d => this.FolderData(prefix + Path.GetFileName(d))).ToList(),
                Objects = Directory.GetFiles(path).Select(Path.GetFileName).Where(IsObjectFile)
                    .OrderBy(f => f, StringComparer.Ordinal).Select(f => this.ObjectData(prefix + f)).ToList()
            };
        }

        private FolderData FolderData(string id)
        {
            var identity = new FolderIdentity(id);
            return new FolderData { Identity = identity, FolderInfo = new FolderInfo { Identity = identity }, ObjectData = this.Exists(id) ? this.ObjectData(id) : null };
        }

        private ObjectVersionData ObjectData(string id)
        {
            DateTime lastWrite = File.GetLastWriteTimeUtc(this.connection.PathOf(new Identity(id)));
            return this.Describe(new ObjectVersionData
            {
                Identity = new ObjectVersionIdentity(id, lastWrite.Ticks.ToString(), lastWrite.Ticks),
                IndexingInfo = new IndexingInfo { LastChangeUtc = lastWrite },
                ObjectInfo = new ObjectVersionInfo { LastModifiedUtc = lastWrite }
            });
        }
    }
}
