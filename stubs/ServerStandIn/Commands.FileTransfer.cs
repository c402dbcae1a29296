// Stand-in for the document server: downloads and uploads of files of external objects, each session kept in a native holder.
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using System;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        /// <summary>
        /// The bytes the server moves through a transfer session per call.
        /// </summary>
        private const int TransferChunkSize = 1024;

        private delegate string TransferJob(CFileTransferSessionHandle* holder);

        [Command("download", "OBJVER FILEID OUTFILE [USER]", "reads a file of an external object (OBJVER: CONNECTIONID:ITEMID[@VERSION]) for a user (as in session; the system user by default) and writes it out")]
        private string Download(string[] arguments)
        {
            return this.Transfer(this.GetRepositoryConnectorHost().OpenFileDownload(this.TransferUser(arguments), ParseObjVer(arguments[0]), new FileId { RepositoryFileId = arguments[1] }), holder =>
            {
                long written = 0;
                using (var output = File.Create(arguments[2]))
                {
                    int read;
                    do
                    {
                        byte[] chunk = Module1.GetFileTransferSession(holder).Read(TransferChunkSize, out read);
                        output.Write(chunk, 0, read);
                        written += read;
                    }
                    while (read == TransferChunkSize);
                }
                Module1.GetFileTransferSession(holder).Close();
                return string.Format("{0} bytes of {1} {2} written to {3}", written, ShowObjVer(Module1.GetFileTransferSession(holder).GetObject().ObjVer), arguments[1], arguments[2]);
            });
        }

        [Command("upload", "OBJVER FILEID INFILE [USER]", "writes a new content into a file of an external object for a user (as in download) and shows the new version")]
        private string Upload(string[] arguments)
        {
            return this.Transfer(this.GetRepositoryConnectorHost().OpenFileUpload(this.TransferUser(arguments), ParseObjVer(arguments[0]), new FileId { RepositoryFileId = arguments[1] }), holder =>
            {
                using (var input = File.OpenRead(arguments[2]))
                {
                    var chunk = new byte[TransferChunkSize];
                    int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        Module1.GetFileTransferSession(holder).Write(chunk.Take(read).ToArray());
                    }
                }
                Module1.GetFileTransferSession(holder).Close();
                return ShowObjVer(Module1.GetFileTransferSession(holder).GetUpdatedObjVer());
            });
        }

        /// <summary>
        /// Keeps the session in a native holder for the job, as the server does; a session that the
        /// job leaves with an error is disposed.
        /// </summary>
        private string Transfer(FileTransferSession session, TransferJob job)
        {
            var holder = Module1.SetFileTransferSession(Module1.AllocFileTransferSessionRoot(
                (CFileTransferSessionHandle*)NativeHeap.Allocate((uint)sizeof(CFileTransferSessionHandle))), session);
            try
            {
                return job(holder);
            }
            catch
            {
                Module1.GetFileTransferSession(holder).Dispose();
                throw;
            }
            finally
            {
                Module1.FreeFileTransferSessionRoot(holder);
                NativeHeap.Free(holder);
            }
        }

        private CallContext TransferUser(string[] arguments)
        {
            return this.GetRepositoryConnectorHost().CreateCallContext(arguments.Length > 3 ? ParseUser(arguments[3]) : this.GetSystemUsers()[0]);
        }

        /// <summary>
        /// Reads CONNECTIONID:ITEMID[@VERSION]; without a version, the latest one.
        /// </summary>
        private static ObjVer ParseObjVer(string text)
        {
            string[] parts = text.Split(new[] { ':' }, 2);
            int at = parts[1].LastIndexOf('@');
            return new ObjVer
            {
                RepositoryConnectionId = parts[0],
                RepositoryItemId = at < 0 ? parts[1] : parts[1].Substring(0, at),
                Version = at < 0 ? ObjVerVersion.Latest() : new ObjVerVersion { RepositoryObjectVersionId = parts[1].Substring(at + 1) }
            };
        }

        private static string ShowObjVer(ObjVer objVer)
        {
            return objVer.RepositoryConnectionId + ":" + objVer.RepositoryItemId + "@" + objVer.Version.RepositoryObjectVersionId;
        }
    }
}
