// Stand-in for the document server: its requests to the applications' object indexers, through the indexer host's native holder.
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRelAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        /// <summary>
        /// The settings that the host fixes whatever the indexer's configuration says.
        /// </summary>
        private static readonly string[] settingsFixedByHost = { "ReindexAfterObjectsChanged", "IndexCheckedOutObjects", "ReindexFileChangesOnly" };

        [Command("indexers", "", "lists the object indexers of the applications with their settings")]
        private string ObjectIndexers(string[] arguments)
        {
            return string.Join("\n", this.GetObjectIndexerHost().GetObjectIndexerConfigurations().Select(ThroughNative).Select(s => string.Join(" ",
                typeof(AuxObjectIndexerSettings).GetProperties().Select(p => p.Name + "=" + Show(p.GetValue(s))
                    + (settingsFixedByHost.Contains(p.Name) ? " (fixed)" : "")))));
        }

        [Command("index", "INDEXERID OBJECTS", "has an object indexer index the latest versions of objects (OBJECTS: TYPE:ID ...)")]
        private string IndexObjects(string[] arguments)
        {
            var objects = new ObjectVersionAndPropertiesOfMultipleObjects();
            objects.AddRange(ParseObjIDs(arguments[1]).Select(this.Store.GetLatestVersionAndProperties));
            return this.WithNewEvents(() => this.GetObjectIndexerHost().IndexObjects(arguments[0], this.Vault, objects),
                string.Join(" ", objects.Select(o => o.ObjVer.Type + ":" + o.ObjVer.ID + " version " + o.ObjVer.Version)) + " passed to " + arguments[0]);
        }

        [Command("destroyed", "INDEXERID OBJECTS", "tells an object indexer that objects were destroyed (OBJECTS: TYPE:ID ...)")]
        private string IndexDestroyedObjects(string[] arguments)
        {
            ObjIDs objIDs = ParseObjIDs(arguments[1]);
            return this.WithNewEvents(() => this.GetObjectIndexerHost().IndexDestroyedObjects(arguments[0], this.Vault, objIDs),
                string.Join(" ", objIDs) + " passed to " + arguments[0] + " as destroyed");
        }

        [Command("requests", "", "lists the requests the host made of the server, in order")]
        private string Requests(string[] arguments)
        {
            lock (this.Store.Requests)
            {
                return string.Join("\n", this.Store.Requests);
            }
        }

        private ObjectIndexerServiceHost GetObjectIndexerHost()
        {
            var holder = (CIndexerServiceHost*)this.GetServiceHostHolder(CServiceHostKind.ObjectIndexer);
            return holder != null ? Module1.GetObjectIndexerServiceHost(holder)
                : throw new InvalidOperationException("No object indexer host runs: no application offers object indexers.");
        }

        /// <summary>
        /// Runs a request and answers with the events that it reported after the answer.
        /// </summary>
        private string WithNewEvents(Action request, string answer)
        {
            int known = ServerVaultDataAccess.ReadEvents().Length;
            request();
            var events = ServerVaultDataAccess.ReadEvents().Skip(known);
            return string.Join("\n", new[] { answer }.Concat(events.Select(e => "event: " + e)));
        }

        private static ObjIDs ParseObjIDs(string objects)
        {
            var objIDs = new ObjIDs();
            objIDs.AddRange(objects.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(o => o.Split(':'))
                .Select(o => new ObjectID { Type = int.Parse(o[0]), ID = int.Parse(o[o.Length - 1]) }));
            return objIDs;
        }

        /// <summary>
        /// The settings as the server receives them: written in their native form, as the host's
        /// generated wrapper passes them, and read through the bridge.
        /// </summary>
        private static AuxObjectIndexerSettings ThroughNative(AuxObjectIndexerSettings settings)
        {
            var native = (CMF_AuxObjectIndexerSettings*)Module1.calloc(1, (uint)sizeof(CMF_AuxObjectIndexerSettings));
            try
            {
                native->IndexerId = (int)NativeHeap.AllocateString(settings.IndexerId);
                native->IndexDocumentVault = settings.IndexDocumentVault;
                ToNative(settings.ExternalRepositoryPaths, &native->ExternalRepositoryPaths);
                ToNative(settings.ExternalRepositoryPathsToExclude, &native->ExternalRepositoryPathsToExclude);
                Module1.ConvertToNative(settings.ObjectTypeFilter, &native->ObjectTypeFilter);
                native->IndexObjectsWithNoFiles = settings.IndexObjectsWithNoFiles;
                native->IndexUnmanagedObjects = settings.IndexUnmanagedObjects;
                native->IndexManagedObjects = settings.IndexManagedObjects;
                native->ReindexAfterObjectsChanged = settings.ReindexAfterObjectsChanged;
                native->ReindexAfterObjectDestroyed = settings.ReindexAfterObjectDestroyed;
                native->IndexCheckedOutObjects = settings.IndexCheckedOutObjects;
                native->IndexAllVersions = settings.IndexAllVersions;
                native->ReindexFileChangesOnly = settings.ReindexFileChangesOnly;
                native->IndexFolderObjects = settings.IndexFolderObjects;
                ToNative(settings.RequiredFileExtensions, &native->RequiredFileExtensions);
                ToNative(settings.IgnoredFileExtensions, &native->IgnoredFileExtensions);
                native->QuickReindexIntervalInHours = settings.QuickReindexIntervalInHours;
                native->FullReindexIntervalInHours = settings.FullReindexIntervalInHours;
                return Module1.ConvertFromNative(native);
            }
            finally
            {
                Module1.ScalarDeletingDestructor(native, 1);
            }
        }

        private static void ToNative(FolderCollection folders, CMF_FolderArray* target)
        {
            var items = (CMF_Folder*)Module1.calloc((uint)folders.Count, (uint)sizeof(CMF_Folder));
            target->Items = (int)items;
            target->Count = (uint)folders.Count;
            for (int i = 0; i < folders.Count; i++)
            {
                Module1.ConvertToNative(folders[i].Info.ExternalViewID, &items[i].ID);
            }
        }

        private static void ToNative(WrappedStringCollection texts, CMF_StringArray* target)
        {
            ToNative(texts.Select(t => t.Value).ToList(), &target->Items, &target->Count);
        }

        /// <summary>
        /// Writes texts into the (empty) native string array given by its items and count slots.
        /// </summary>
        private static void ToNative(IList<string> texts, int* items, uint* count)
        {
            var strings = (CMF_String*)Module1.calloc((uint)texts.Count, (uint)sizeof(CMF_String));
            *items = (int)strings;
            *count = (uint)texts.Count;
            for (int i = 0; i < texts.Count; i++)
            {
                strings[i].Value = (int)NativeHeap.AllocateString(texts[i]);
            }
        }

        private static string Show(object value)
        {
            switch (value)
            {
                case Folder folder:
                    return folder.Info.ExternalViewID.RepositoryConnectionId + "/" + folder.Info.ExternalViewID.RepositoryItemId;
                case WrappedString text:
                    return text.Value;
                case IEnumerable values when !(value is string):
                    return "[" + string.Join(",", values.Cast<object>().Select(Show)) + "]";
                default:
                    return Convert.ToString(value);
            }
        }
    }
}
