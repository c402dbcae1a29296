// Stand-in for a third-party repository connector: what a session tells of its objects for indexing.
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SampleApplication.Repository
{
    /// <summary>
    /// An object is a "file" or a "folder" with the properties "name" and, for a file, "size"; a
    /// file has one file, its content, with its name as its id.
    /// </summary>
    public partial class FolderSession
    {
        /// <summary>
        /// A version is visible while it is the object's current one.
        /// </summary>
        public IEnumerable<VersionVisibilityCheckResponse> CheckVersionVisibility(IReadOnlyList<ObjectVersionIdentity> identities)
        {
            this.connection.Answer();
            return identities.Select(i => this.Exists(i.Id)
                ? new VersionVisibilityCheckResponse(i, i.IsLatest || i.Version == this.ObjectData(i.Id).Identity.Version, this.ObjectData(i.Id).Identity)
                : new VersionVisibilityCheckResponse(i, new ErrorInfo(ErrorType.ObjectNotFound, "No object " + i.Id))).ToList();
        }

        /// <summary>
        /// Whether the id is of an object: a file, or a folder below the root.
        /// </summary>
        private bool Exists(string id)
        {
            string path = this.connection.PathOf(new Identity(id));
            return File.Exists(path) || (id.Trim('/') != "" && Directory.Exists(path));
        }

        private ObjectVersionData Describe(ObjectVersionData data)
        {
            string path = this.connection.PathOf(data.Identity);
            data.Title = Path.GetFileName(path.TrimEnd('/'));
            data.Properties["name"] = data.Title;
            data.ObjectType = Directory.Exists(path) ? "folder" : "file";
            if (data.ObjectType == "file")
            {
                long size = new FileInfo(path).Length;
                data.Properties["size"] = size.ToString();
                data.Files.Add(new FileData
                {
                    Id = data.Title,
                    Version = data.Identity.Version,
                    Title = Path.GetFileNameWithoutExtension(path),
                    Extension = Path.GetExtension(path).TrimStart('.'),
                    Size = size,
                    LastModifiedUtc = data.ObjectInfo.LastModifiedUtc.Value
                });
            }
            return data;
        }
    }
}
