// Stand-in for CyviRel.Extensibility.ExternalRepositories: the file content operations of a connector's session.
using System.IO;

namespace CyviRel.Extensibility.ExternalRepositories
{
    public partial interface IRepositorySession
    {
        /// <summary>
        /// Opens a file of an object version for reading.
        /// </summary>
        Stream OpenFile(ObjectVersionIdentity objectVersion, string fileId);

        /// <summary>
        /// Replaces the content of a file of an object with the content read from the stream and
        /// gives the object's new version; a failed upload leaves the file as it was.
        /// </summary>
        ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectVersion, string fileId, Stream content);
    }
}
