using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Reads one file of an external object version from the connector, in the user's session.
    /// </summary>
    internal class FileDownloadSession : FileTransferSession
    {
        private readonly RemoteHandle<Stream> content;

        private readonly ObjectVersionEx objectVersion;

        /// <summary>
        /// Finds the object version (the latest one for a latest ObjVer) and opens the file.
        /// </summary>
        internal FileDownloadSession(RepositoryConnectorContext context, ObjVer objVer, string fileId, CancellationToken stopToken)
            : base(context, stopToken)
        {
            ObjectVersionDataResponse response = context.Session.GetObjectData(new[] { objVer.ToIdentity() }, new ObjectVersionDataRequest()).Single();
            response.ThrowIfFailed(ObjectAccess.Read, false);
            this.objectVersion = new ObjectVersionEx { ObjVer = RepositoryConnectorHost.ToObjVer(objVer, response.Result.Identity) };
            this.content = RemoteHandle.Wrap(context.Session.OpenFile(response.Result.Identity, fileId), context.Connection.RemoteDomain);
        }

        protected override Stream Stream => this.content.Value;

        public override long Size => this.Stream.Length;

        public override bool CanRead => true;

        public override bool CanWrite => false;

        public override ObjectVersionEx GetObject()
        {
            return this.objectVersion;
        }

        /// <summary>
        /// A download leaves the object as it was.
        /// </summary>
        public override ObjVer GetUpdatedObjVer()
        {
            return this.objectVersion.ObjVer;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
