using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

/// <summary>
/// The native helpers that hand managed results and errors to native memory.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// The managed type of a native timestamp's tag; an unknown tag is not supported.
    /// </summary>
    internal static unsafe LogicalTimestampType GetTimestampType(CMF_LogicalTimestamp* p)
    {
        switch (p->Type)
        {
            case CMF_LogicalTimestampType.CMF_LTT_None:
                return LogicalTimestampType.None;
            case CMF_LogicalTimestampType.CMF_LTT_BinaryTime:
                return LogicalTimestampType.BinaryTime;
            case CMF_LogicalTimestampType.CMF_LTT_SerialNumber:
                return LogicalTimestampType.SerialNumber;
            case CMF_LogicalTimestampType.CMF_LTT_MThreeEvents:
                return LogicalTimestampType.MThreeEvents;
            case CMF_LogicalTimestampType.CMF_LTT_CyviRelEventID:
                return LogicalTimestampType.CyviRelEventId;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Allocates count zeroed items for a native array, or none for zero.
    /// </summary>
    private static unsafe void* AllocateItems(int count, int size)
    {
        if (count == 0)
        {
            return null;
        }
        void* items = calloc((uint)count, (uint)size);
        if (items == null)
        {
            AfxThrowMemoryException();
        }
        return items;
    }

    /// <summary>
    /// Writes the object infos into the (empty) native array; null gives an empty array. The
    /// array owns its items as they are written.
    /// </summary>
    internal static unsafe void WriteExtObjectInfos(IEnumerable<ExtObjectInfo> infos, ExtArray_ExtObjectInfo* array)
    {
        List<ExtObjectInfo> items = infos != null ? new List<ExtObjectInfo>(infos) : new List<ExtObjectInfo>();
        CMF_ExtObjectInfo* target = AllocateArray<CMF_ExtObjectInfo>(items.Count, &array->Items, &array->Count);
        for (int i = 0; i < items.Count; i++)
        {
            ConvertToNative(items[i], target + i);
        }
    }

    /// <summary>
    /// Writes the object versions into the (empty) native array; null gives an empty array.
    /// </summary>
    internal static unsafe void WriteObjVers(ObjVerCollection versions, CMF_ExtArray_ObjVer* array)
    {
        CMF_ObjVer* target = AllocateArray<CMF_ObjVer>(versions?.Count ?? 0, &array->Items, &array->Count);
        for (int i = 0; i < array->Count; i++)
        {
            ConvertToNative(versions[i], target + i);
        }
    }

    /// <summary>
    /// Builds the native holder of each service host into the server's array, one entry per host
    /// in list order: the kind of the host and a holder from the heap whose GCHandle targets it.
    /// The server releases a holder with FreeServiceHostHandle and free.
    /// </summary>
    internal static unsafe void BuildServiceHostHolders(List<IServiceHost> serviceHosts, CServiceHost* array)
    {
        for (int i = 0; i < serviceHosts.Count; i++)
        {
            if (serviceHosts[i] is RepositoryConnectorHost repositoryConnectorHost)
            {
                array[i].Kind = CServiceHostKind.RepositoryConnector;
                array[i].Holder = (int)SetRepositoryConnectorHost(AllocRepositoryConnectorHostRoot((CRepositoryConnectorHostHandle*)AllocateItems(1, sizeof(CRepositoryConnectorHostHandle))), repositoryConnectorHost);
            }
            else if (serviceHosts[i] is IntelligenceServiceHost intelligenceServiceHost)
            {
                array[i].Kind = CServiceHostKind.Intelligence;
                array[i].Holder = (int)SetIntelligenceServiceHost(AllocIntelligenceServiceHostRoot((CIntelligenceServiceHost*)AllocateItems(1, sizeof(CIntelligenceServiceHost))), intelligenceServiceHost);
            }
            else if (serviceHosts[i] is ObjectIndexerServiceHost objectIndexerServiceHost)
            {
                array[i].Kind = CServiceHostKind.ObjectIndexer;
                array[i].Holder = (int)SetObjectIndexerServiceHost(AllocIndexerServiceHostRoot((CIndexerServiceHost*)AllocateItems(1, sizeof(CIndexerServiceHost))), objectIndexerServiceHost);
            }
        }
    }

    /// <summary>
    /// Records the exception chain in the error, for native code to read.
    /// </summary>
    internal static unsafe void StoreException(CManagedError* error, Exception ex)
    {
        StoreException((CManagedErrorScope*)error, ex);
    }

    /// <summary>
    /// Appends one exception record: HRESULT, message, type, source, stack trace and its frames.
    /// </summary>
    internal static unsafe void AppendException(CManagedError* error, Exception ex)
    {
        CManagedError.CManagedException* record = AppendRecord(error, ex.HResult, ex.Message);
        record->TypeName = ToBstr(ex.GetType().FullName);
        record->Source = ToBstr(ex.Source);
        record->StackTrace = ToBstr(ex.StackTrace);
        StackFrame[] frames = new StackTrace(ex, true).GetFrames();
        if (frames == null)
        {
            return;
        }
        record->Lines = (int)AllocateItems(frames.Length, 4);
        foreach (StackFrame frame in frames)
        {
            CManagedError.CManagedException.CErrorLineData* line = (CManagedError.CManagedException.CErrorLineData*)AllocateItems(1, sizeof(CManagedError.CManagedException.CErrorLineData));
            ((int*)record->Lines)[record->LineCount++] = (int)line;
            MethodBase method = frame.GetMethod();
            if (method != null)
            {
                line->Method = ToBstr(method.DeclaringType != null ? method.DeclaringType.FullName + "." + method.Name : method.Name);
            }
            line->FileName = ToBstr(frame.GetFileName());
            line->Column = frame.GetFileColumnNumber();
            line->Line = frame.GetFileLineNumber();
        }
    }

    private static unsafe CManagedError.CManagedException* AppendRecord(CManagedError* error, int hr, string message)
    {
        if (error->Count == error->Capacity)
        {
            int capacity = Math.Max(4, error->Capacity * 2);
            void* grown = _recalloc((void*)error->Exceptions, (uint)capacity, 4);
            if (grown == null)
            {
                AfxThrowMemoryException();
            }
            error->Exceptions = (int)grown;
            error->Capacity = capacity;
        }
        CManagedError.CManagedException* record = (CManagedError.CManagedException*)AllocateItems(1, sizeof(CManagedError.CManagedException));
        ((int*)error->Exceptions)[error->Count++] = (int)record;
        record->HResult = hr;
        record->Message = ToBstr(message);
        return record;
    }
}
