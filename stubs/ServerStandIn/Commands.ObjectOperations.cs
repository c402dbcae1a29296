// Stand-in for the document server: deleting, undeleting and locking external objects through the bridge's native entry points.
using CyviRel.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public unsafe partial class Server
    {
        /// <summary>
        /// One of the bridge's object operations; flag is the operation's option (destroy, force),
        /// results its native result array.
        /// </summary>
        private delegate void ObjectOperation(CContentProviderHost* host, CMF_ExtensionCallInformation* callInformation, uint count, CMF_ObjVer* objVers, bool flag, void* results, CManagedError* error);

        private const string ObjectOptions = "OBJVER: CONNECTIONID:ITEMID[@VERSION]; --user USER as in session, the system user by default";

        [Command("delete", "OBJVER... [OPTIONS]", "deletes external objects (" + ObjectOptions + "; --destroy destroys them) and shows their state and the error as the server reads them")]
        private string DeleteObjects(string[] arguments)
        {
            return this.CallObjectOperation(arguments, "--destroy", (host, user, count, objVers, destroy, results, error) =>
                Module1.DeleteObjects(host, user, count, objVers, destroy, true, (ExtArray_ExtObjectInfo*)results, error), ReadObjectInfos);
        }

        [Command("undelete", "OBJVER... [OPTIONS]", "undeletes external objects (" + ObjectOptions + ") and shows their state and the error")]
        private string UndeleteObjects(string[] arguments)
        {
            return this.CallObjectOperation(arguments, null, (host, user, count, objVers, flag, results, error) =>
                Module1.UndeleteObjects(host, user, count, objVers, true, (ExtArray_ExtObjectInfo*)results, error), ReadObjectInfos);
        }

        [Command("lock", "OBJVER... [OPTIONS]", "locks external objects for the user (" + ObjectOptions + ") and shows the locked versions and the error")]
        private string LockObjects(string[] arguments)
        {
            return this.CallObjectOperation(arguments, null, (host, user, count, objVers, flag, results, error) =>
                Module1.LockObjects(host, user, count, objVers, true, (CMF_ExtArray_ObjVer*)results, error), ReadObjVers);
        }

        [Command("release", "OBJVER... [OPTIONS]", "releases the user's locks of external objects (" + ObjectOptions + ") and shows the released versions and the error")]
        private string ReleaseObjects(string[] arguments)
        {
            return this.CallObjectOperation(arguments, null, (host, user, count, objVers, flag, results, error) =>
                Module1.ReleaseLockForObjects(host, user, count, objVers, true, (CMF_ExtArray_ObjVer*)results, error), ReadObjVers);
        }

        [Command("discard", "OBJVER... [OPTIONS]", "discards locks of external objects (" + ObjectOptions + "; --force also other users' locks) and shows the versions and the error")]
        private string DiscardObjects(string[] arguments)
        {
            return this.CallObjectOperation(arguments, "--force", (host, user, count, objVers, force, results, error) =>
                Module1.DiscardLockForObjects(host, user, count, objVers, force, true, (CMF_ExtArray_ObjVer*)results, error), ReadObjVers);
        }

        /// <summary>
        /// Passes the object versions and the user in native memory to the operation through the
        /// repository connector host's native holder, then lists the results and the error as the
        /// native side reads them, and releases it all.
        /// </summary>
        private string CallObjectOperation(string[] arguments, string flagOption, ObjectOperation operation, Func<IntPtr, List<string>> readResults)
        {
            var holder = (CContentProviderHost*)this.GetServiceHostHolder(CServiceHostKind.RepositoryConnector);
            if (holder == null)
            {
                return "no repository connector host runs (it needs the metadata-layer licence)";
            }
            string[] words = string.Join(" ", arguments).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var objVers = new List<ObjVer>();
            string user = null;
            bool flag = false;
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i] == flagOption)
                {
                    flag = true;
                }
                else if (words[i] == "--user" && i + 1 < words.Length)
                {
                    user = words[++i];
                }
                else
                {
                    objVers.Add(ParseObjVer(words[i]));
                }
            }
            var nativeObjVers = (CMF_ObjVer*)NativeHeap.Allocate((uint)(objVers.Count * sizeof(CMF_ObjVer)));
            var callInformation = (CMF_ExtensionCallInformation*)NativeHeap.Allocate((uint)sizeof(CMF_ExtensionCallInformation));
            var results = NativeHeap.Allocate((uint)sizeof(CMF_ExtArray_ObjVer));
            var error = (CManagedError*)NativeHeap.Allocate((uint)sizeof(CManagedError));
            try
            {
                for (int i = 0; i < objVers.Count; i++)
                {
                    Module1.ConvertToNative(objVers[i], nativeObjVers + i);
                }
                WriteUser(user != null ? ParseUser(user) : null, callInformation);

                operation(holder, callInformation, (uint)objVers.Count, nativeObjVers, flag, results, error);

                List<string> lines = readResults((IntPtr)results);
                if (error->Count > 0)
                {
                    var first = (CManagedError.CManagedException*)*(int*)error->Exceptions;
                    lines.Add("error: " + new string((char*)first->TypeName).Split('.').Last() + ": " + new string((char*)first->Message));
                }
                return lines.Count > 0 ? string.Join("\n", lines) : "none";
            }
            finally
            {
                for (int i = 0; i < error->Count; i++)
                {
                    Module1.ScalarDeletingDestructor((CManagedError.CManagedException*)((int*)error->Exceptions)[i], 1);
                }
                Module1.free((void*)error->Exceptions);
                for (int i = 0; i < objVers.Count; i++)
                {
                    Module1.Destructor(nativeObjVers + i);
                }
                NativeHeap.Free(error);
                NativeHeap.Free(callInformation);
                NativeHeap.Free(nativeObjVers);
            }
        }

        /// <summary>
        /// Each object's state: its latest version, or that it is deleted or destroyed.
        /// </summary>
        private static List<string> ReadObjectInfos(IntPtr results)
        {
            var array = (ExtArray_ExtObjectInfo*)results;
            var lines = new List<string>();
            for (int i = 0; i < array->Count; i++)
            {
                var info = (CMF_ExtObjectInfo*)array->Items + i;
                ObjID objId = Module1.ConvertFromNative(&info->ObjectLevelInfo.ObjID);
                lines.Add(info->LatestVisible ? ShowObjVer(Module1.ConvertFromNative(&info->LatestObjectVersionInfo.ObjectData.ObjectVersionEx.ObjectVersion.ObjVer))
                    : objId.RepositoryConnectionId + ":" + objId.RepositoryItemId + (info->ObjectVisible ? " deleted" : " destroyed"));
                Module1.ScalarDeletingDestructor(info, 0);
            }
            Module1.free((void*)array->Items);
            NativeHeap.Free(array);
            return lines;
        }

        private static List<string> ReadObjVers(IntPtr results)
        {
            var array = (CMF_ExtArray_ObjVer*)results;
            var lines = new List<string>();
            for (int i = 0; i < array->Count; i++)
            {
                lines.Add(ShowObjVer(Module1.ConvertFromNative((CMF_ObjVer*)array->Items + i)));
                Module1.Destructor((CMF_ObjVer*)array->Items + i);
            }
            Module1.free((void*)array->Items);
            NativeHeap.Free(array);
            return lines;
        }
    }
}
