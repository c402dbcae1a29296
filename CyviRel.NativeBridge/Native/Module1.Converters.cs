using System;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;

/// <summary>
/// The converters of the structures in NativeStructs.cs: ConvertToNative writes a managed value into
/// an empty (zeroed) native structure, which then owns the texts and arrays written into it (taken
/// from NativeHeap); ConvertFromNative reads a native structure into a managed one. Null managed
/// collections are written as empty arrays; dates are written as their ticks.
/// </summary>
internal partial class Module1
{
    // Callers pass the size of the freed object as a number or as a pointer.

    internal static unsafe void delete(void* pointer, uint size) => delete(pointer, (void*)size);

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

    internal static unsafe void ConvertToNative(ExternalRepositoryID source, CMF_ExternalRepositoryID* target)
    {
        target->RepositoryConnectionId = (int)NativeHeap.AllocateString(source.RepositoryConnectionId);
        target->RepositoryItemId = (int)NativeHeap.AllocateString(source.RepositoryItemId);
    }

    internal static unsafe void ConvertToNative(ObjVerVersion source, CMF_ObjVerVersion* target)
    {
        target->Version = source.Version;
        target->RepositoryObjectVersionId = (int)NativeHeap.AllocateString(source.RepositoryObjectVersionId);
        target->SortKey = source.SortKey;
        target->VersionSpecifier = (int)source.VersionSpecifier;
    }

    /// <summary>
    /// A null version leaves the slot empty; otherwise the slot owns a new native ObjVer.
    /// </summary>
    internal static unsafe void ConvertToNative(ObjVer source, CMF_ObjVerPtr* target)
    {
        if (source != null)
        {
            CMF_ObjVer* objVer = (CMF_ObjVer*)AllocateItems(1, sizeof(CMF_ObjVer));
            target->Value = (int)objVer;
            ConvertToNative(source, objVer);
        }
    }

    internal static unsafe void ConvertToNative(ObjIDCollection source, CMF_ObjIDArray* target)
    {
        CMF_ObjID* items = AllocateArray<CMF_ObjID>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            ConvertToNative(source[i], items + i);
        }
    }

    internal static unsafe void ConvertToNative(FileId source, CMF_FileID* target)
    {
        target->FileIdType = (int)source.FileIdType;
        target->File = source.File;
        target->RepositoryFileId = (int)NativeHeap.AllocateString(source.RepositoryFileId);
    }

    internal static unsafe void ConvertToNative(FileIdCollection source, CMF_FileIDArray* target)
    {
        CMF_FileID* items = AllocateArray<CMF_FileID>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            ConvertToNative(source[i], items + i);
        }
    }

    internal static unsafe void ConvertToNative(FileVer source, CMF_FileVer* target)
    {
        ConvertToNative(source.FileId, &(target->FileID));
        target->FileVerType = (int)source.FileVerType;
        target->FileVersion = source.FileVersion;
        target->RepositoryFileVersionId = (int)NativeHeap.AllocateString(source.RepositoryFileVersionId);
        target->VersionSortKey = source.VersionSortKey;
    }

    internal static unsafe void ConvertToNative(ObjectFile source, CMF_File* target)
    {
        ConvertToNative(source.FileVersion, &(target->FileVer));
        target->Title = (int)NativeHeap.AllocateString(source.Title);
        target->Extension = (int)NativeHeap.AllocateString(source.Extension);
        target->LogicalSize = source.LogicalSize;
        target->LastModifiedUtc = source.LastModifiedUtc.Ticks;
    }

    internal static unsafe void ConvertFromNative(CMF_File* source, ObjectFile target)
    {
        ConvertFromNative(&(source->FileVer), target.FileVersion);
        target.Title = (uint)source->Title != 0 ? new string((char*)source->Title) : null;
        target.Extension = (uint)source->Extension != 0 ? new string((char*)source->Extension) : null;
        target.LogicalSize = source->LogicalSize;
        target.LastModifiedUtc = new DateTime(source->LastModifiedUtc, DateTimeKind.Utc);
    }

    /// <summary>
    /// Writes the files into the (empty) native array given by its items and count slots.
    /// </summary>
    private static unsafe void ConvertToNative(ObjectFileCollection source, int* items, uint* count)
    {
        CMF_File* files = AllocateArray<CMF_File>(source?.Count ?? 0, items, count);
        for (int i = 0; i < *count; i++)
        {
            ConvertToNative(source[i], files + i);
        }
    }

    /// <summary>
    /// The text and the first lookup of the value; the native value keeps a lookup as an array.
    /// </summary>
    internal static unsafe void ConvertToNative(TypedValue source, CMF_TypedValue* target)
    {
        target->DataType = (int)source.DataType;
        target->Text = (int)NativeHeap.AllocateString(source.Value.Text);
        if (source.Value.Lookup != null)
        {
            ConvertToNative(source.Value.Lookup, AllocateArray<CMF_Lookup>(1, &target->Lookups, &target->LookupCount));
        }
    }

    internal static unsafe void ConvertFromNative(CMF_TypedValue* source, TypedValue target)
    {
        target.DataType = (DataType)source->DataType;
        target.Value.Text = (uint)source->Text != 0 ? new string((char*)source->Text) : null;
        if (source->LookupCount > 0)
        {
            Lookup lookup = new Lookup();
            ConvertFromNative((CMF_Lookup*)source->Lookups, lookup);
            target.Value.Lookup = lookup;
        }
    }

    internal static unsafe void ConvertToNative(PropertyValueCollection source, CMF_PropertyValueArray* target)
    {
        CMF_PropertyValue* values = AllocateArray<CMF_PropertyValue>(source?.Count ?? 0, &target->ValuesSlot, &target->ValueCount);
        for (int i = 0; i < target->ValueCount; i++)
        {
            values[i].PropertyDef = source[i].PropertyDef;
            ConvertToNative(source[i].Value, &(values[i].Value));
        }
    }

    internal static unsafe void ConvertToNative(AccessControlList source, CMF_ACL* target)
    {
        CMF_AccessControlEntry* entries = AllocateArray<CMF_AccessControlEntry>(source?.Count ?? 0, &target->Entries, &target->EntryCount);
        for (int i = 0; i < target->EntryCount; i++)
        {
            ConvertToNative(source[i], entries + i);
        }
    }

    /// <summary>
    /// Entries are appended. The native subject types have the managed types' numbers; a user or
    /// group id is taken from the subject's data word.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ACL* source, AccessControlList target)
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
    internal static unsafe void ConvertFromNative(CMF_ACL* source, ref AccessControlList target)
    {
        if (target == null)
        {
            target = new AccessControlList();
        }
        ConvertFromNative(source, target);
    }

    internal static unsafe void ConvertToNative(ItemInfo source, CMF_ItemInfo* target)
    {
        ConvertToNative(source.ObjID, &(target->ObjID));
        target->Name = (int)NativeHeap.AllocateString(source.Name);
        target->ExtIDStatus = (int)source.ExtIdInfo.ExtIDStatus;
        target->ExtId = (int)NativeHeap.AllocateString(source.ExtIdInfo.ExtId);
        *(Guid*)&(target->GUID) = source.Guid;
        ConvertToNative(source.ItemFlags, &(target->Flags));
        target->IconID = (int)NativeHeap.AllocateString(source.IconID);
    }

    /// <summary>
    /// The object-level part of an item: its id, flags and, when it has one, its original id.
    /// </summary>
    internal static unsafe void ConvertToNative(ItemInfo source, CMF_ObjectLevelInfo* target)
    {
        ConvertToNative(source.ObjID, &(target->ObjID));
        ConvertToNative(source.ItemFlags, &(target->ItemFlags));
        if (source.OriginalObjID != null)
        {
            ConvertToNative(source.OriginalObjID, &(target->OriginalObjID));
        }
    }

    internal static unsafe void ConvertFromNative(CMF_ObjectLevelInfo* source, ItemInfo target)
    {
        ConvertFromNative(&(source->ObjID), target.ObjID);
        ConvertFromNative(&(source->ItemFlags), target.ItemFlags);
        target.OriginalObjID = ConvertFromNative(&(source->OriginalObjID));
    }

    internal static unsafe void ConvertToNative(ObjectVersion source, CMF_ObjectVersion* target)
    {
        ConvertToNative(source.ObjVer, &(target->ObjVer));
        target->Title = (int)NativeHeap.AllocateString(source.Title);
        ConvertToNative(source.ObjectVersionFlags, &(target->ObjectVersionFlags));
        ConvertToNative(source.Files, &(target->Files), &(target->FileCount));
    }

    /// <summary>
    /// Files are appended to the target's.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjectVersion* source, ObjectVersion target)
    {
        ConvertFromNative(&(source->ObjVer), target.ObjVer);
        target.Title = (uint)source->Title != 0 ? new string((char*)source->Title) : null;
        ConvertFromNative(&(source->ObjectVersionFlags), target.ObjectVersionFlags);
        for (uint i = 0; i < source->FileCount; i++)
        {
            target.Files.Add(ConvertFromNative((CMF_File*)source->Files + i));
        }
    }

    /// <summary>
    /// A null object version leaves the slot empty; otherwise the slot owns a new native one.
    /// </summary>
    internal static unsafe void ConvertToNative(ObjectVersionEx source, CMF_ObjectVersionExPtr* target)
    {
        if (source != null)
        {
            CMF_ObjectVersionEx* objectVersion = (CMF_ObjectVersionEx*)AllocateItems(1, sizeof(CMF_ObjectVersionEx));
            target->Value = (int)objectVersion;
            ConvertToNative(source, objectVersion);
        }
    }

    /// <summary>
    /// A null version info (latest version not visible) leaves the native one empty.
    /// </summary>
    internal static unsafe void ConvertToNative(ObjectVersionExWithProperties source, CMF_ObjectVersionInfo* target)
    {
        if (source != null)
        {
            ConvertToNative(source, &(target->ObjectData));
        }
    }

    internal static unsafe void ConvertToNative(ObjVerInfoForMIX source, CMF_ObjVerInfoForMIX* target)
    {
        ConvertToNative(source.ObjVer, &(target->ObjVer));
        if (source.OriginalObjID != null)
        {
            ConvertToNative(source.OriginalObjID, &(target->OriginalObjID));
        }
        ConvertToNative(source.Acl, &(target->Acl));
        target->ExtIdStatus = (int)source.ExtIdStatus;
        target->ExtId = (int)NativeHeap.AllocateString(source.ExtId);
        ConvertToNative(source.Files, &(target->Files), &(target->FileCount));
    }

    internal static unsafe void ConvertToNative(ObjectIndexMetadata source, CMF_ObjectIndexMetadata* target)
    {
        target->LastModifiedForIndexing = source.LastModifiedForIndexing.Ticks;
        ConvertToNative(source.VersionForIX, &(target->VersionForIX));
    }

    internal static unsafe void ConvertToNative(IndexInfo source, CMF_IndexInfo* target)
    {
        target->ExternalRepository = (int)NativeHeap.AllocateString(source.ExternalRepository);
        target->IndexedDataType = (int)source.IndexedDataType;
    }

    internal static unsafe void ConvertToNative(IntegerCollection source, CMF_IntegerArray* target)
    {
        int* items = AllocateArray<int>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            items[i] = source[i];
        }
    }

    internal static unsafe void ConvertToNative(Int64Collection source, CMF_Int64Array* target)
    {
        long* items = AllocateArray<long>(source?.Count ?? 0, &target->Items, &target->Count);
        for (int i = 0; i < target->Count; i++)
        {
            items[i] = source[i];
        }
    }

    internal static unsafe void ConvertToNative(LogicalTimestampString source, CMF_LogicalTimestampString* target)
    {
        target->Timestamp = (int)NativeHeap.AllocateString(source.Timestamp);
        target->CreatedAtUtc = source.CreatedAtUtc.Ticks;
    }

    internal static unsafe void ConvertFromNative(CMF_LogicalTimestampString* source, LogicalTimestampString target)
    {
        target.Timestamp = (uint)source->Timestamp != 0 ? new string((char*)source->Timestamp) : null;
        target.CreatedAtUtc = new DateTime(source->CreatedAtUtc, DateTimeKind.Utc);
    }

    /// <summary>
    /// The managed options carry no settings, so the native ones are left at their defaults.
    /// </summary>
    internal static unsafe void ConvertToNative(IdolOptions source, CMF_IdolOptions* target)
    {
        NativeHeap.Clear((byte*)target, (uint)sizeof(CMF_IdolOptions));
    }

    /// <summary>
    /// A folder is read as the external repository id of its view.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_Folder* source, Folder target)
    {
        target.SetExternalRepositoryID(ConvertFromNative(&(source->ID)));
    }
}
