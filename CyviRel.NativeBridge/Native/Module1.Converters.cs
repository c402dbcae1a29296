using System;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;

/// <summary>
/// The converters Module1 calls but does not define: gdb writes a managed value into an empty
/// (zeroed) native structure, which then owns the texts and arrays written into it (taken from
/// NativeHeap); gdc reads a native structure into a managed one. Null managed collections are
/// written as empty arrays; dates are written as their ticks.
/// </summary>
internal partial class Module1
{
    // Calls under the other name of an existing converter or of delete.

    internal static unsafe void delete(void* pointer, uint size) => delete(pointer, (void*)size);

    internal static unsafe CallInformation gdc(CMF_ExtensionCallInformation* source) => ConvertFromNative(source);

    internal static unsafe LogicalTimestampInteger gdc(CMF_LogicalTimestampInteger* source) => ConvertFromNative(source);

    internal static unsafe void gdc(CMF_ExternalRepositoryID* source, ExternalRepositoryID target) => ConvertFromNative(source, target);

    internal static unsafe void gdc(CMF_FolderArray* source, FolderCollection target) => ConvertFromNative(source, target);

    internal static unsafe void gdc(CMF_IntegerArray* source, IntegerCollection target) => ConvertFromNative(source, target);

    internal static unsafe void gdf(CMF_ItemInfo* source, ExtIdInfo target) => CopyExtIdInfo(source, target);

    internal static unsafe void ConvertFromNative(CMF_Int64Array* source, Int64Collection target) => CopyInt64Array(source, target);

    /// <summary>
    /// Allocates count zeroed items and stores them and their count in an array's slots.
    /// </summary>
    private static unsafe T* AllocateArray<T>(int count, int* items, uint* itemCount) where T : unmanaged
    {
        T* target = (T*)AllocateItems(count, sizeof(T));
        *items = (int)target;
        *itemCount = (uint)count;
        return target;
    }

    internal static unsafe void gdb(ExternalRepositoryID source, CMF_ExternalRepositoryID* target)
    {
        target->RepositoryConnectionId = (int)NativeHeap.AllocateString(source.RepositoryConnectionId);
        target->RepositoryItemId = (int)NativeHeap.AllocateString(source.RepositoryItemId);
    }

    internal static unsafe void gdb(ObjVerVersion source, CMF_ObjVerVersion* target)
    {
        target->Version = source.Version;
        target->RepositoryObjectVersionId = (int)NativeHeap.AllocateString(source.RepositoryObjectVersionId);
        target->SortKey = source.SortKey;
        target->VersionSpecifier = (int)source.VersionSpecifier;
    }

    /// <summary>
    /// A null version leaves the slot empty; otherwise the slot owns a new native ObjVer.
    /// </summary>
    internal static unsafe void gdb(ObjVer source, CMF_ObjVerPtr* target)
    {
        if (source != null)
        {
            CMF_ObjVer* objVer = (CMF_ObjVer*)AllocateItems(1, sizeof(CMF_ObjVer));
            target->Value = (int)objVer;
            Module1.gdb(source, objVer);
        }
    }

    internal static unsafe void gdb(ObjIDCollection source, CMF_ObjIDArray* target)
    {
        CMF_ObjID* items = AllocateArray<CMF_ObjID>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            Module1.gdb(source[i], items + i);
        }
    }

    internal static unsafe void gdb(FileId source, CMF_FileID* target)
    {
        target->FileIdType = (int)source.FileIdType;
        target->File = source.File;
        target->RepositoryFileId = (int)NativeHeap.AllocateString(source.RepositoryFileId);
    }

    internal static unsafe void gdb(FileIdCollection source, CMF_FileIDArray* target)
    {
        CMF_FileID* items = AllocateArray<CMF_FileID>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            Module1.gdb(source[i], items + i);
        }
    }

    internal static unsafe void gdb(FileVer source, CMF_FileVer* target)
    {
        Module1.gdb(source.FileId, &(target->FileID));
        target->FileVerType = (int)source.FileVerType;
        target->FileVersion = source.FileVersion;
        target->RepositoryFileVersionId = (int)NativeHeap.AllocateString(source.RepositoryFileVersionId);
        target->VersionSortKey = source.VersionSortKey;
    }

    internal static unsafe void gdb(ObjectFile source, CMF_File* target)
    {
        Module1.gdb(source.FileVersion, &(target->FileVer));
        target->Title = (int)NativeHeap.AllocateString(source.Title);
        target->Extension = (int)NativeHeap.AllocateString(source.Extension);
        target->LogicalSize = source.LogicalSize;
        target->LastModifiedUtc = source.LastModifiedUtc.Ticks;
    }

    internal static unsafe void gdc(CMF_File* source, ObjectFile target)
    {
        Module1.gdc(&(source->FileVer), target.FileVersion);
        target.Title = (uint)source->Title != 0 ? new string((char*)source->Title) : null;
        target.Extension = (uint)source->Extension != 0 ? new string((char*)source->Extension) : null;
        target.LogicalSize = source->LogicalSize;
        target.LastModifiedUtc = new DateTime(source->LastModifiedUtc, DateTimeKind.Utc);
    }

    /// <summary>
    /// Writes the files into the (empty) native array given by its items and count slots.
    /// </summary>
    private static unsafe void gdb(ObjectFileCollection source, int* items, uint* count)
    {
        CMF_File* files = AllocateArray<CMF_File>(source?.Count ?? 0, items, count);
        for (int i = 0; i < *count; i++)
        {
            Module1.gdb(source[i], files + i);
        }
    }

    /// <summary>
    /// The text and the first lookup of the value; the native value keeps a lookup as an array.
    /// </summary>
    internal static unsafe void gdb(TypedValue source, CMF_TypedValue* target)
    {
        target->DataType = (int)source.DataType;
        target->Text = (int)NativeHeap.AllocateString(source.Value.Text);
        if (source.Value.Lookup != null)
        {
            Module1.gdb(source.Value.Lookup, AllocateArray<CMF_Lookup>(1, &target->Lookups, &target->LookupCount));
        }
    }

    internal static unsafe void gdc(CMF_TypedValue* source, TypedValue target)
    {
        target.DataType = (DataType)source->DataType;
        target.Value.Text = (uint)source->Text != 0 ? new string((char*)source->Text) : null;
        if (source->LookupCount > 0)
        {
            Lookup lookup = new Lookup();
            Module1.gdc((CMF_Lookup*)source->Lookups, lookup);
            target.Value.Lookup = lookup;
        }
    }

    internal static unsafe void gdb(PropertyValueCollection source, CMF_PropertyValueArray* target)
    {
        CMF_PropertyValue* values = AllocateArray<CMF_PropertyValue>(source?.Count ?? 0, &target->ValuesSlot, &target->ValueCount);
        for (int i = 0; i < target->ValueCount; i++)
        {
            values[i].PropertyDef = source[i].PropertyDef;
            Module1.gdb(source[i].Value, &(values[i].Value));
        }
    }

    internal static unsafe void gdb(AccessControlList source, CMF_ACL* target)
    {
        CMF_AccessControlEntry* entries = AllocateArray<CMF_AccessControlEntry>(source?.Count ?? 0, &target->Entries, &target->EntryCount);
        for (int i = 0; i < target->EntryCount; i++)
        {
            Module1.gdb(source[i], entries + i);
        }
    }

    /// <summary>
    /// Entries are appended. The native subject types have the managed types' numbers; a user or
    /// group id is taken from the subject's data word.
    /// </summary>
    internal static unsafe void gdc(CMF_ACL* source, AccessControlList target)
    {
        for (uint i = 0; i < source->EntryCount; i++)
        {
            CMF_AccessControlEntry* entry = (CMF_AccessControlEntry*)source->Entries + i;
            AccessControlEntry ace = new AccessControlEntry();
            ace.Subject.Type = (AccessControlEntrySubjectType)entry->Subject.SubjectType;
            if (ace.Subject.Type == AccessControlEntrySubjectType.User)
            {
                ace.Subject.Data.User = entry->Subject.SubjectData;
            }
            else if (ace.Subject.Type == AccessControlEntrySubjectType.UserGroup)
            {
                ace.Subject.Data.Group = entry->Subject.SubjectData;
            }
            ace.Permissions = entry->Permissions;
            target.Add(ace);
        }
    }

    /// <summary>
    /// A missing list is created.
    /// </summary>
    internal static unsafe void gdc(CMF_ACL* source, ref AccessControlList target)
    {
        if (target == null)
        {
            target = new AccessControlList();
        }
        Module1.gdc(source, target);
    }

    internal static unsafe void gdb(ItemInfo source, CMF_ItemInfo* target)
    {
        Module1.gdb(source.ObjID, &(target->ObjID));
        target->Name = (int)NativeHeap.AllocateString(source.Name);
        target->ExtIDStatus = (int)source.ExtIdInfo.ExtIDStatus;
        target->ExtId = (int)NativeHeap.AllocateString(source.ExtIdInfo.ExtId);
        *(Guid*)&(target->GUID) = source.Guid;
        Module1.gdb(source.ItemFlags, &(target->Flags));
        target->IconID = (int)NativeHeap.AllocateString(source.IconID);
    }

    /// <summary>
    /// The object-level part of an item: its id, flags and, when it has one, its original id.
    /// </summary>
    internal static unsafe void gdb(ItemInfo source, CMF_ObjectLevelInfo* target)
    {
        Module1.gdb(source.ObjID, &(target->ObjID));
        Module1.gdb(source.ItemFlags, &(target->ItemFlags));
        if (source.OriginalObjID != null)
        {
            Module1.gdb(source.OriginalObjID, &(target->OriginalObjID));
        }
    }

    internal static unsafe void gdc(CMF_ObjectLevelInfo* source, ItemInfo target)
    {
        Module1.gdc(&(source->ObjID), target.ObjID);
        Module1.gdc(&(source->ItemFlags), target.ItemFlags);
        target.OriginalObjID = Module1.gdc(&(source->OriginalObjID));
    }

    internal static unsafe void gdb(ObjectVersion source, CMF_ObjectVersion* target)
    {
        Module1.gdb(source.ObjVer, &(target->ObjVer));
        target->Title = (int)NativeHeap.AllocateString(source.Title);
        Module1.gdb(source.ObjectVersionFlags, &(target->ObjectVersionFlags));
        Module1.gdb(source.Files, &(target->Files), &(target->FileCount));
    }

    /// <summary>
    /// Files are appended to the target's.
    /// </summary>
    internal static unsafe void gdc(CMF_ObjectVersion* source, ObjectVersion target)
    {
        Module1.gdc(&(source->ObjVer), target.ObjVer);
        target.Title = (uint)source->Title != 0 ? new string((char*)source->Title) : null;
        Module1.gdc(&(source->ObjectVersionFlags), target.ObjectVersionFlags);
        for (uint i = 0; i < source->FileCount; i++)
        {
            target.Files.Add(Module1.gdc((CMF_File*)source->Files + i));
        }
    }

    /// <summary>
    /// A null object version leaves the slot empty; otherwise the slot owns a new native one.
    /// </summary>
    internal static unsafe void gdb(ObjectVersionEx source, CMF_ObjectVersionExPtr* target)
    {
        if (source != null)
        {
            CMF_ObjectVersionEx* objectVersion = (CMF_ObjectVersionEx*)AllocateItems(1, sizeof(CMF_ObjectVersionEx));
            target->Value = (int)objectVersion;
            Module1.gdb(source, objectVersion);
        }
    }

    /// <summary>
    /// A null version info (latest version not visible) leaves the native one empty.
    /// </summary>
    internal static unsafe void gdb(ObjectVersionExWithProperties source, CMF_ObjectVersionInfo* target)
    {
        if (source != null)
        {
            Module1.gdb(source, &(target->ObjectData));
        }
    }

    internal static unsafe void gdb(ObjVerInfoForMIX source, CMF_ObjVerInfoForMIX* target)
    {
        Module1.gdb(source.ObjVer, &(target->ObjVer));
        if (source.OriginalObjID != null)
        {
            Module1.gdb(source.OriginalObjID, &(target->OriginalObjID));
        }
        Module1.gdb(source.Acl, &(target->Acl));
        target->ExtIdStatus = (int)source.ExtIdStatus;
        target->ExtId = (int)NativeHeap.AllocateString(source.ExtId);
        Module1.gdb(source.Files, &(target->Files), &(target->FileCount));
    }

    internal static unsafe void gdb(ObjectIndexMetadata source, CMF_ObjectIndexMetadata* target)
    {
        target->LastModifiedForIndexing = source.LastModifiedForIndexing.Ticks;
        Module1.gdb(source.VersionForIX, &(target->VersionForIX));
    }

    internal static unsafe void gdb(IndexInfo source, CMF_IndexInfo* target)
    {
        target->ExternalRepository = (int)NativeHeap.AllocateString(source.ExternalRepository);
        target->IndexedDataType = (int)source.IndexedDataType;
    }

    internal static unsafe void gdb(IntegerCollection source, CMF_IntegerArray* target)
    {
        int* items = AllocateArray<int>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            items[i] = source[i];
        }
    }

    internal static unsafe void gdb(Int64Collection source, CMF_Int64Array* target)
    {
        long* items = AllocateArray<long>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            items[i] = source[i];
        }
    }

    internal static unsafe void gdb(LogicalTimestampString source, CMF_LogicalTimestampString* target)
    {
        target->Timestamp = (int)NativeHeap.AllocateString(source.Timestamp);
        target->CreatedAtUtc = source.CreatedAtUtc.Ticks;
    }

    internal static unsafe void gdc(CMF_LogicalTimestampString* source, LogicalTimestampString target)
    {
        target.Timestamp = (uint)source->Timestamp != 0 ? new string((char*)source->Timestamp) : null;
        target.CreatedAtUtc = new DateTime(source->CreatedAtUtc, DateTimeKind.Utc);
    }

    /// <summary>
    /// The managed options carry no settings, so the native ones are left at their defaults.
    /// </summary>
    internal static unsafe void gdb(IdolOptions source, CMF_IdolOptions* target)
    {
        NativeHeap.Clear((byte*)target, (uint)sizeof(CMF_IdolOptions));
    }

    /// <summary>
    /// A folder is read as the external repository id of its view.
    /// </summary>
    internal static unsafe void gdc(CMF_Folder* source, Folder target)
    {
        target.SetExternalRepositoryID(ConvertFromNative(&(source->ID)));
    }
}
