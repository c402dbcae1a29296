using CyviRel.Common.Types;
using System;
using System.IO;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Receives a new content for one file of an external object and, on close, commits it to the
    /// connector in the user's session.
    /// </summary>
    internal class FileUploadSession : FileTransferSession
    {
        private readonly MemoryStream received = new MemoryStream();

        private readonly ObjVer objVer;

        private readonly string fileId;

        private readonly CancellationToken stopToken;

        private ObjVer updatedObjVer;

        internal FileUploadSession(RepositoryConnectorContext context, ObjVer objVer, string fileId, CancellationToken stopToken)
            : base(context, stopToken)
        {
            this.objVer = objVer;
            this.fileId = fileId;
            this.stopToken = stopToken;

            // Close is the base class's: the content is committed once the received stream is closed.
            this.Closed += (sender, e) => this.Commit();
        }

        /// <summary>
        /// Raised after the commit, successful or not.
        /// </summary>
        internal event EventHandler<UploadCompletedEventArgs> UploadCompleted;

        protected override Stream Stream => this.received;

        public override long Size => this.received.Length;

        public override bool CanRead => false;

        public override bool CanWrite => true;

        /// <summary>
        /// The version the upload made; the given one before that.
        /// </summary>
        public override ObjectVersionEx GetObject()
        {
            return new ObjectVersionEx { ObjVer = this.updatedObjVer ?? this.objVer };
        }

        /// <summary>
        /// Gets the version the upload made; null until the upload has succeeded.
        /// </summary>
        public override ObjVer GetUpdatedObjVer()
        {
            return this.updatedObjVer;
        }

        /// <summary>
        /// A cancelled upload commits nothing, even if it is closed.
        /// </summary>
        private void Commit()
        {
            bool successful = false;
            try
            {
                this.stopToken.ThrowIfCancellationRequested();
                var content = new MemoryStream(this.received.ToArray(), false);
                this.updatedObjVer = RepositoryConnectorHost.ToObjVer(this.objVer, this.Context.Session.UploadFile(this.objVer.ToIdentity(), this.fileId, content));
                successful = true;
            }
            finally
            {
                this.UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(successful));
            }
        }
    }
}
