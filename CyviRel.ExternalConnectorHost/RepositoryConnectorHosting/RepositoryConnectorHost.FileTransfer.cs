using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public sealed partial class RepositoryConnectorHost
    {
        /// <summary>
        /// Opens a download of a file of an external object version in a session of the call's
        /// user. Closing it gives the session back; the host's stop cancels it.
        /// </summary>
        public FileTransferSession OpenFileDownload(CallContext ctx, ObjVer objVer, FileId fileId)
        {
            RepositoryConnectorContext context = this.GetContext(ctx, objVer.RepositoryConnectionId);
            FileDownloadSession session;
            try
            {
                session = new FileDownloadSession(context, objVer, fileId.RepositoryFileId, this.StopToken);
            }
            catch
            {
                context.Dispose();
                throw;
            }
            session.Closed += (sender, e) =>
            {
                context.Close();
                session.Dispose();
            };
            return session;
        }

        /// <summary>
        /// Opens an upload of a new content for a file of an external object in a session of the
        /// call's user; closing it commits the content. The session is given back after a
        /// successful upload and dropped after a failed one. The host's stop cancels it.
        /// </summary>
        public FileTransferSession OpenFileUpload(CallContext ctx, ObjVer objVer, FileId fileId)
        {
            var session = new FileUploadSession(this.GetContext(ctx, objVer.RepositoryConnectionId), objVer, fileId.RepositoryFileId, this.StopToken);
            session.UploadCompleted += (sender, e) =>
            {
                if (e.UploadSuccessful)
                {
                    session.Context.Close();
                }
                session.Dispose();
            };
            return session;
        }

        /// <summary>
        /// Gets the vault's version of an external object: the object as given, at the connector's version.
        /// </summary>
        internal static ObjVer ToObjVer(ObjID objID, ObjectVersionIdentity version)
        {
            return new ObjVer(objID, new ObjVerVersion { RepositoryObjectVersionId = version.Version, SortKey = version.SortKey });
        }
    }
}
