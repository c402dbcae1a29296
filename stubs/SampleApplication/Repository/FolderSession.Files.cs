// Stand-in for a third-party repository connector: the file content of a session's objects.
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System.IO;

namespace SampleApplication.Repository
{
    /// <summary>
    /// An object's one file has the file's name as its id. Anyone may read it; only an account
    /// may change it.
    /// </summary>
    public partial class FolderSession
    {
        public Stream OpenFile(ObjectVersionIdentity objectVersion, string fileId)
        {
            this.connection.Answer();
            return File.OpenRead(this.FileOf(objectVersion, fileId));
        }

        /// <summary>
        /// The content is received into a file of its own first, so a failure leaves the file as it was.
        /// </summary>
        public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectVersion, string fileId, Stream content)
        {
            this.connection.Answer();
            string path = this.FileOf(objectVersion, fileId);
            if (this.Account == null)
            {
                throw new AccessDeniedException("An anonymous session cannot change " + objectVersion.Id);
            }
            string received = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(received))
                {
                    content.CopyTo(file);
                }
                File.Copy(received, path, true);
            }
            finally
            {
                File.Delete(received);
            }
            return this.ObjectData(objectVersion.Id).Identity;
        }

        private string FileOf(ObjectVersionIdentity objectVersion, string fileId)
        {
            string path = this.connection.PathOf(objectVersion);
            if (!File.Exists(path) || fileId != Path.GetFileName(path))
            {
                throw new ConnectorException(ErrorType.ObjectNotFound, "No file " + fileId + " of " + objectVersion.Id);
            }
            return path;
        }
    }
}
