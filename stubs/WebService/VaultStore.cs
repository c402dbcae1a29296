// Stand-in for the document server's vault: an on-disk document store under the site's App_Data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Web.Service.Structs;
using Newtonsoft.Json;

namespace MFLogic
{
    /// <summary>
    /// The vault's index (App_Data/vault.json) over the documents and folders under App_Data/vault. A file put there
    /// becomes a document (type 0) and a folder a folder object (type 1); ID 0 names the root folder.
    /// </summary>
    public class VaultStore
    {
        public const int DocumentType = 0, FolderType = 1, CanEditOnline = 1024;
        private static readonly object Sync = new object();

        public class Version
        {
            public int FileVersion { get; set; }
            public DateTime Changed { get; set; }
        }

        public class Item
        {
            public int ID { get; set; }
            public int Type { get; set; }
            public string Path { get; set; }
            public int CreatedBy { get; set; }
            public int CheckedOutTo { get; set; }
            public List<Version> Versions { get; set; } = new List<Version>();
        }

        public string GUID { get; set; } = Guid.NewGuid().ToString("B").ToUpper();
        public string Name { get; set; } = "Documents";
        public int SessionTimeout { get; set; } = -1;
        public bool WOPILogErrors { get; set; }
        public int NextID { get; set; } = 1;
        public List<string> Users { get; set; } = new List<string>();
        public List<Item> Items { get; set; } = new List<Item>();
        public Dictionary<string, string> SharedLinks { get; set; } = new Dictionary<string, string>();
        private string root;

        /// <summary>Loads the index, takes in new files for a logged-in user, runs the action and saves the index.</summary>
        public static T Run<T>(string appData, string userName, Func<VaultStore, int, T> action)
        {
            lock (Sync)
            {
                var index = System.IO.Path.Combine(appData, "vault.json");
                var store = File.Exists(index) ? JsonConvert.DeserializeObject<VaultStore>(File.ReadAllText(index)) : new VaultStore();
                store.root = appData;
                Directory.CreateDirectory(store.Full(""));
                var userID = 0;
                if (userName != null)
                {
                    if (!store.Users.Contains(userName)) { store.Users.Add(userName); }
                    userID = store.Users.IndexOf(userName) + 1;
                    store.Scan(userID);
                }
                var result = action(store, userID);
                File.WriteAllText(index, JsonConvert.SerializeObject(store, Formatting.Indented));
                return result;
            }
        }

        private string Full(string path) { return System.IO.Path.Combine(root, "vault", path); }

        private void Scan(int userID)
        {
            Items.RemoveAll(i => !File.Exists(Full(i.Path)) && !Directory.Exists(Full(i.Path)));
            foreach (var entry in Directory.EnumerateFileSystemEntries(Full(""), "*", SearchOption.AllDirectories).OrderBy(e => e))
            {
                var path = entry.Substring(Full("").Length).TrimStart('/');
                if (Items.Any(i => i.Path == path)) { continue; }
                var item = new Item { ID = NextID++, Type = Directory.Exists(entry) ? FolderType : DocumentType, Path = path, CreatedBy = userID };
                item.Versions.Add(new Version { FileVersion = 1, Changed = File.GetLastWriteTimeUtc(entry) });
                Items.Add(item);
            }
        }

        public Item Find(CyviRelAPI.ObjVer objVer)
        {
            var item = Items.FirstOrDefault(i => i.ID == objVer.ID && i.Type == objVer.Type);
            if (item == null || objVer.Version > item.Versions.Count) { throw new FileNotFoundException("No such object: " + objVer.Type + ";" + objVer.ID + ";" + objVer.Version); }
            return item;
        }

        public Item FindPath(string path)
        {
            var item = Items.FirstOrDefault(i => i.Path == path.Trim('/') && i.Type == DocumentType);
            if (item == null) { throw new FileNotFoundException("No such document: " + path); }
            return item;
        }

        private string FolderPath(CyviRelAPI.ObjVer folder)
        {
            if (folder.ID == 0) { return ""; }
            var item = Find(folder);
            if (item.Type != FolderType) { throw new FileNotFoundException("Not a folder: " + folder.ID); }
            return item.Path;
        }

        public IEnumerable<Item> Children(CyviRelAPI.ObjVer folder)
        {
            var path = FolderPath(folder);
            return Items.Where(i => System.IO.Path.GetDirectoryName(i.Path) == path).ToList();
        }

        /// <summary>The folder holding the object; null for the root folder and what lies in it.</summary>
        public Item Parent(CyviRelAPI.ObjVer objVer)
        {
            var folder = (objVer.ID == 0) ? "" : System.IO.Path.GetDirectoryName(Find(objVer).Path);
            return Items.FirstOrDefault(i => folder.Length > 0 && i.Path == folder);
        }

        /// <summary>A new, empty document in the folder, created by the user.</summary>
        public Item Create(CyviRelAPI.ObjVer folder, string name, int userID)
        {
            var path = System.IO.Path.Combine(FolderPath(folder), name);
            if (name.Length == 0 || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1 || File.Exists(Full(path)) || Directory.Exists(Full(path)))
            {
                throw new IOException("Cannot create a document named " + name + ".");
            }
            File.WriteAllBytes(Full(path), new byte[0]);
            Scan(userID);
            return Items.First(i => i.Path == path);
        }

        public int VersionOf(Item item, CyviRelAPI.ObjVer objVer) { return objVer.Version > 0 ? objVer.Version : item.Versions.Count; }

        public bool CanEdit(Item item) { return (File.GetAttributes(Full(item.Path)) & FileAttributes.ReadOnly) == 0; }

        /// <summary>The file of a version: the document itself for the latest, a copy kept at check-out for the others.</summary>
        public string Content(Item item, int version)
        {
            return version == item.Versions.Count ? Full(item.Path) : System.IO.Path.Combine(root, "versions", item.ID + "." + version);
        }

        public ObjectVersion Describe(Item item, int version, int userID)
        {
            var isDocument = item.Type == DocumentType;
            return new ObjectVersion
            {
                ObjVer = new ObjVer { Type = item.Type, ID = item.ID, Version = version },
                Title = isDocument ? System.IO.Path.GetFileNameWithoutExtension(item.Path) : System.IO.Path.GetFileName(item.Path),
                Files = isDocument ? new List<ObjectFile> { DescribeFile(item, version) } : new List<ObjectFile>(),
                ObjectCheckedOut = item.CheckedOutTo != 0,
                ObjectCheckedOutToThisUser = item.CheckedOutTo != 0 && item.CheckedOutTo == userID,
                ThisVersionLatestToThisUser = version == item.Versions.Count,
                CheckedOutToUserName = item.CheckedOutTo != 0 ? Users[item.CheckedOutTo - 1] : null,
                ObjectCapabilityFlags = isDocument ? CanEditOnline : 0
            };
        }

        public ObjectFile DescribeFile(Item item, int version, string fileID = null)
        {
            if (item.Type != DocumentType || (fileID != null && fileID != item.ID.ToString())) { throw new FileNotFoundException("No such file: " + fileID); }
            var name = System.IO.Path.GetFileName(item.Path);
            var changed = item.Versions[version - 1].Changed;
            return new ObjectFile
            {
                ID = item.ID, Version = item.Versions[version - 1].FileVersion, Name = System.IO.Path.GetFileNameWithoutExtension(name),
                Extension = System.IO.Path.GetExtension(name).TrimStart('.'), EscapedName = name,
                Size = new FileInfo(Content(item, version)).Length, ChangeTimeUtc = changed, LastModified = changed
            };
        }

        /// <summary>Checks the object out to the user: a new version, the old one's file kept.</summary>
        public void CheckOut(Item item, int userID)
        {
            if (item.CheckedOutTo == userID) { return; }
            if (item.CheckedOutTo != 0) { throw new InvalidOperationException("The object is checked out to " + Users[item.CheckedOutTo - 1] + "."); }
            Directory.CreateDirectory(System.IO.Path.Combine(root, "versions"));
            File.Copy(Full(item.Path), System.IO.Path.Combine(root, "versions", item.ID + "." + item.Versions.Count), true);
            var latest = item.Versions.Last();
            item.Versions.Add(new Version { FileVersion = latest.FileVersion, Changed = latest.Changed });
            item.CheckedOutTo = userID;
        }

        public void CheckIn(Item item, int userID)
        {
            if (item.CheckedOutTo != userID) { throw new InvalidOperationException("The object is not checked out to this user."); }
            item.CheckedOutTo = 0;
        }

        /// <summary>Replaces the file of the checked-out latest version with an uploaded one.</summary>
        public ObjectVersion Replace(Item item, int version, string fileID, string fileVersion, string upload, string size, int userID)
        {
            var latest = item.Versions.Last();
            DescribeFile(item, version, fileID);
            if (item.CheckedOutTo != userID || version != item.Versions.Count) { throw new InvalidOperationException("The object is not checked out to this user."); }
            if (!CanEdit(item)) { throw new UnauthorizedAccessException(); }
            if (fileVersion != latest.FileVersion.ToString() || size != new FileInfo(upload).Length.ToString()) { throw new IOException("The file or the upload has changed."); }
            File.Copy(upload, Full(item.Path), true);
            File.Delete(upload);
            latest.FileVersion++;
            latest.Changed = DateTime.UtcNow;
            return Describe(item, version, userID);
        }
    }
}
