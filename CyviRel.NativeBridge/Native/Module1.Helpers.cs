/*
 * Gets the addresses of members inside the bridge's native structures, and tears those structures
 * down. The accessors return the address of an embedded member, or cast an int slot that holds a
 * pointer to a typed item pointer, with the count read separately. Each Destructor frees what its
 * structure points to through ReleaseSlot and ReleaseArray, children before the blocks that hold
 * them, and zeroes every slot and count it frees. A logical timestamp is a tagged union:
 * ReleaseTimestamp frees the payload its tag selects and then zeroes the whole structure, and the
 * setters depend on that. The last teardowns empty three-word vectors and drop one owner of a
 * reference-counted host pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The native helpers of the bridge: member accessors, the tagged-union accessors, destructors
/// (each releases what its structure owns and clears the released slots) and the std teardowns.
/// </summary>
internal partial class Module1
{
    internal static unsafe CMF_FolderArray* GetExternalRepositoryPaths(CMF_AuxObjectIndexerSettings* p)
    {
        return &p->ExternalRepositoryPaths;
    }

    internal static unsafe CMF_FolderArray* GetExternalRepositoryPathsToExclude(CMF_AuxObjectIndexerSettings* p)
    {
        return &p->ExternalRepositoryPathsToExclude;
    }

    internal static unsafe CMF_IntegerArray* GetObjectTypeFilter(CMF_AuxObjectIndexerSettings* p)
    {
        return &p->ObjectTypeFilter;
    }

    /// <summary>
    /// The extension list's items slot holds a pointer to its CMF_String elements. Callers pair it
    /// with GetRequiredFileExtensionCount, because the pointer carries no length.
    /// </summary>
    internal static unsafe CMF_String* GetRequiredFileExtensions(CMF_AuxObjectIndexerSettings* p)
    {
        return (CMF_String*)p->RequiredFileExtensions.Items;
    }

    internal static unsafe uint GetRequiredFileExtensionCount(CMF_AuxObjectIndexerSettings* p)
    {
        return p->RequiredFileExtensions.Count;
    }

    internal static unsafe CMF_String* GetIgnoredFileExtensions(CMF_AuxObjectIndexerSettings* p)
    {
        return (CMF_String*)p->IgnoredFileExtensions.Items;
    }

    internal static unsafe uint GetIgnoredFileExtensionCount(CMF_AuxObjectIndexerSettings* p)
    {
        return p->IgnoredFileExtensions.Count;
    }

    internal static unsafe CMF_ClientCapabilities* GetClientCapabilities(CMF_ExtensionCallInformation* p)
    {
        return &p->ClientCapabilities;
    }

    internal static unsafe CMF_NamedValueArray* GetOutput(CMF_ExtensionAuthenticationResponse* p)
    {
        return &p->Output;
    }

    internal static unsafe CMF_Folder* GetItems(CMF_FolderArray* p)
    {
        return (CMF_Folder*)p->Items;
    }

    internal static unsafe uint GetCount(CMF_FolderArray* p)
    {
        return p->Count;
    }

    internal static unsafe CMF_IndexerPartitioningRule* GetPartitioningRule(CMF_IndexerPartition* p)
    {
        return &p->PartitioningRule;
    }

    /// <summary>
    /// The request's partition, or null when it has none.
    /// </summary>
    internal static unsafe CMF_IndexerPartition* GetPartition(CMF_IndexingRequest* p)
    {
        return (CMF_IndexerPartition*)p->Partition;
    }

    internal static unsafe CMF_LogicalTimestamp* GetLastVersion(CMF_IndexingRequest* p)
    {
        return &p->LastVersion;
    }

    internal static unsafe int* GetItems(CMF_IntegerArray* p)
    {
        return (int*)p->Items;
    }

    internal static unsafe uint GetCount(CMF_IntegerArray* p)
    {
        return p->Count;
    }

    internal static unsafe CMF_ExternalRepositoryID* GetRepositoryID(CMF_ItemID* p)
    {
        return &p->RepositoryID;
    }

    internal static unsafe CMF_Int64Array* GetValue(CMF_LogicalTimestampInteger* p)
    {
        return &p->Value;
    }

    internal static unsafe CMF_TypedValue* GetValue(CMF_NamedValue* p)
    {
        return &p->Value;
    }

    internal static unsafe CMF_NamedValue* GetItems(CMF_NamedValueArray* p)
    {
        return (CMF_NamedValue*)p->Items;
    }

    internal static unsafe uint GetCount(CMF_NamedValueArray* p)
    {
        return p->Count;
    }

    /// <summary>
    /// The int64 items are reinterpreted as _LARGE_INTEGER, which has the same 64-bit width.
    /// </summary>
    internal static unsafe _LARGE_INTEGER* GetItems(CMF_Int64Array* p)
    {
        return (_LARGE_INTEGER*)p->Items;
    }

    internal static unsafe uint GetCount(CMF_Int64Array* p)
    {
        return p->Count;
    }

    /// <summary>
    /// Sets the timestamp to None, releasing the payload it had.
    /// </summary>
    internal static unsafe void SetNone(CMF_LogicalTimestamp* p)
    {
        // ReleaseTimestamp zeroes the whole structure, including the tag, so nothing more is set
        // here.
        ReleaseTimestamp(p);
    }

    /// <summary>
    /// Sets the timestamp to BinaryTime, releasing the payload it had.
    /// </summary>
    internal static unsafe void SetBinaryTime(CMF_LogicalTimestamp* p)
    {
        ReleaseTimestamp(p);
        // The tag is written after the release, because the release zeroes the structure and would
        // wipe a tag set earlier.
        p->Type = CMF_LogicalTimestampType.CMF_LTT_BinaryTime;
    }

    // Payload accessors of the tagged union.

    internal static unsafe CMF_LogicalTimestampInteger* GetIntegerPayload(CMF_LogicalTimestamp* p)
    {
        return &p->Integer;
    }

    internal static unsafe CMF_LogicalTimestampString* GetStringPayload(CMF_LogicalTimestamp* p)
    {
        return &p->String;
    }

    internal static unsafe CMF_LogicalTimestampEventId* GetEventIdPayload(CMF_LogicalTimestamp* p)
    {
        return &p->EventId;
    }

    internal static unsafe CMF_LogicalTimestampInteger* GetIntegerPayload(CMF_LogicalTimestampEventId* p)
    {
        return &p->Integer;
    }

    internal static unsafe CMF_LogicalTimestampString* GetStringPayload(CMF_LogicalTimestampEventId* p)
    {
        return &p->String;
    }

    internal static unsafe void SetMFileDBIndexer(CMF_SearchEngineOptions* p)
    {
        // Only the engine tag changes. The Idol options stay as they are, whichever engine is
        // chosen.
        p->Engine = CMF_SearchEngine.CMF_SE_MFileDBIndexer;
    }

    internal static unsafe void SetIdol(CMF_SearchEngineOptions* p)
    {
        p->Engine = CMF_SearchEngine.CMF_SE_Idol;
    }

    internal static unsafe CMF_IdolOptions* GetIdolOptions(CMF_SearchEngineOptions* p)
    {
        return &p->Idol;
    }

    /// <summary>
    /// Frees the block (text or structure) a slot points to and clears the slot.
    /// </summary>
    private static unsafe void ReleaseSlot(int* slot)
    {
        // Zeroing the slot after the free keeps the structure from pointing at the freed block,
        // and marks the slot as empty for later checks against 0, such as the pointer slots in the
        // MIX and visibility destructors.
        free((void*)*slot);
        *slot = 0;
    }

    /// <summary>
    /// Frees an array block and clears its items slot and count.
    /// </summary>
    private static unsafe void ReleaseArray(int* items, uint* count)
    {
        // Only the block itself is freed. Elements that own texts or arrays must be torn down
        // first, which ReleaseFiles, ReleaseTypedValue and the array loops below do before they
        // call this.
        ReleaseSlot(items);
        *count = 0;
    }

    private static unsafe void ReleaseRepositoryId(CMF_ExternalRepositoryID* p)
    {
        ReleaseSlot(&p->RepositoryConnectionId);
        ReleaseSlot(&p->RepositoryItemId);
    }

    private static unsafe void ReleaseObjID(CMF_ObjID* p)
    {
        // An ObjID owns only the two texts of its repository id.
        ReleaseRepositoryId(&p->ItemID.RepositoryID);
    }

    private static unsafe void ReleaseFileVer(CMF_FileVer* p)
    {
        // A file version owns its file id's text and its own version-id text.
        Destructor(&p->FileID);
        ReleaseSlot(&p->RepositoryFileVersionId);
    }

    private static unsafe void ReleaseFiles(int* files, uint* count)
    {
        for (uint i = 0; i < *count; i++)
        {
            // The cast binds before the addition, so i steps in CMF_File units. For example, i = 2
            // addresses the block plus 2 * sizeof(CMF_File).
            Destructor((CMF_File*)*files + i);
        }
        // The files are released one by one before the block that holds them is freed. This order
        // matters, because the loop reads the elements inside that block.
        ReleaseArray(files, count);
    }

    private static unsafe void ReleaseItemInfo(CMF_ItemInfo* p)
    {
        ReleaseObjID(&p->ObjID);
        ReleaseSlot(&p->Name);
        ReleaseSlot(&p->ExtId);
        ReleaseSlot(&p->IconID);
    }

    private static unsafe void ReleaseTypedValue(CMF_TypedValue* p)
    {
        // The lookup array has the layout that the converter writes: zero lookups, or one lookup
        // for a value that has one.
        ReleaseSlot(&p->Text);
        for (uint i = 0; i < p->LookupCount; i++)
        {
            CMF_Lookup* lookup = (CMF_Lookup*)p->Lookups + i;
            // Each lookup owns its item info texts and its version-id text. They are freed here,
            // before the lookup block is freed.
            ReleaseItemInfo(&lookup->ItemInfo);
            ReleaseSlot(&lookup->Version.RepositoryObjectVersionId);
        }
        ReleaseArray(&p->Lookups, &p->LookupCount);
    }

    private static unsafe void ReleaseObjectLevelInfo(CMF_ObjectLevelInfo* p)
    {
        ReleaseObjID(&p->ObjID);
        // The original id is released whether or not it was written. Its slots are zero when the
        // converter left it unset.
        ReleaseObjID(&p->OriginalObjID);
    }

    /// <summary>
    /// Releases the payload the tag names and leaves the timestamp None.
    /// </summary>
    private static unsafe void ReleaseTimestamp(CMF_LogicalTimestamp* p)
    {
        // Only the serial-number, event and event-id tags own memory. Any other tag releases
        // nothing before the clear.
        switch (p->Type)
        {
            case CMF_LogicalTimestampType.CMF_LTT_SerialNumber:
                ReleaseArray(&p->Integer.Value.Items, &p->Integer.Value.Count);
                break;
            case CMF_LogicalTimestampType.CMF_LTT_MThreeEvents:
                ReleaseSlot(&p->String.Timestamp);
                break;
            case CMF_LogicalTimestampType.CMF_LTT_CyviRelEventID:
                // An event-id payload holds both an integer array and a timestamp text, so both
                // are freed.
                ReleaseArray(&p->EventId.Integer.Value.Items, &p->EventId.Integer.Value.Count);
                ReleaseSlot(&p->EventId.String.Timestamp);
                break;
        }
        // The clear zeroes the tag as well as the payload. After a release, no tag refers to a
        // payload that has been freed.
        NativeHeap.Clear((byte*)p, (uint)sizeof(CMF_LogicalTimestamp));
    }

    internal static unsafe void Destructor(CMF_ObjVer* p)
    {
        ReleaseObjID(&p->ObjID);
        ReleaseSlot(&p->Version.RepositoryObjectVersionId);
    }

    internal static unsafe void Destructor(CMF_FileID* p)
    {
        ReleaseSlot(&p->RepositoryFileId);
    }

    internal static unsafe void Destructor(CMF_File* p)
    {
        ReleaseFileVer(&p->FileVer);
        ReleaseSlot(&p->Title);
        ReleaseSlot(&p->Extension);
    }

    internal static unsafe void Destructor(CMF_PropertyValueArray* p)
    {
        for (uint i = 0; i < p->ValueCount; i++)
        {
            ReleaseTypedValue(&p->Values[i].Value);
        }
        ReleaseArray(&p->ValuesSlot, &p->ValueCount);
    }

    internal static unsafe void Destructor(CMF_ACL* p)
    {
        // The entries own no memory, so the block is freed without a teardown for each entry.
        ReleaseArray(&p->Entries, &p->EntryCount);
    }

    internal static unsafe void Destructor(CMF_ObjectVersionEx* p)
    {
        // The ObjVer, the title, every file with its block, and the object-level ids are released
        // in turn.
        Destructor(&p->ObjectVersion.ObjVer);
        ReleaseSlot(&p->ObjectVersion.Title);
        ReleaseFiles(&p->ObjectVersion.Files, &p->ObjectVersion.FileCount);
        ReleaseObjectLevelInfo(&p->ObjectLevelInfo);
    }

    internal static unsafe void Destructor(CMF_ObjectVersionExWP* p)
    {
        Destructor(&p->ObjectVersionEx);
        Destructor(&p->PropertyValues);
        Destructor(&p->Acl);
    }

    internal static unsafe void Destructor(CMF_ExternalView* p)
    {
        ReleaseRepositoryId(&p->ID);
        ReleaseSlot(&p->Name);
    }

    internal static unsafe void Destructor(CMF_ExtensionAuthenticationTarget* p)
    {
        ReleaseSlot(&p->ConfigurationName);
    }

    internal static unsafe void Destructor(CMF_ObjectDataForIX* p)
    {
        ReleaseObjID(&p->PrimaryId);
        // The embedded object data goes through the CMF_ObjectVersionExWP destructor, which also
        // releases its property values and its ACL.
        Destructor(&p->ObjectData);
        ReleaseTypedValue(&p->VersionCommentHistory.Value);
        for (uint i = 0; i < p->UpdatedFiles.Count; i++)
        {
            // Each updated file id owns a text, so each is released before its array block is
            // freed.
            Destructor((CMF_FileID*)p->UpdatedFiles.Items + i);
        }
        ReleaseArray(&p->UpdatedFiles.Items, &p->UpdatedFiles.Count);
        for (uint i = 0; i < p->ObjIdAliases.Count; i++)
        {
            // Each alias owns repository-id texts, so each is released before its array block is
            // freed.
            ReleaseObjID((CMF_ObjID*)p->ObjIdAliases.Items + i);
        }
        ReleaseArray(&p->ObjIdAliases.Items, &p->ObjIdAliases.Count);
        // The index metadata owns only the version timestamp. Its tick count is a plain value.
        ReleaseTimestamp(&p->IndexMetadata.VersionForIX);
    }

    internal static unsafe void Destructor(CMF_ObjVerDataForMIX* p)
    {
        CMF_ObjVerInfoForMIX* info = &p->ObjVerInfoForMIX;
        Destructor(&info->ObjVer);
        ReleaseObjID(&info->OriginalObjID);
        Destructor(&info->Acl);
        ReleaseSlot(&info->ExtId);
        ReleaseFiles(&info->Files, &info->FileCount);
        // ObjectData is a pointer slot that the ObjectVersionEx pointer converter fills only for a
        // non-null version. A zero slot means there is nothing to release.
        if (p->ObjectData.Value != 0)
        {
            // The pointed-to version's contents are released first, and then ReleaseSlot frees the
            // block itself and zeroes the slot.
            Destructor((CMF_ObjectVersionEx*)p->ObjectData.Value);
            ReleaseSlot(&p->ObjectData.Value);
        }
        Destructor(&p->PropertyValues);
        ReleaseTypedValue(&p->VersionCommentHistory.Value);
    }

    internal static unsafe void Destructor(CMF_ObjIDInfoForMIX* p)
    {
        ReleaseObjID(&p->ObjID);
        ReleaseSlot(&p->LatestCheckedInVersion.RepositoryObjectVersionId);
        ReleaseTimestamp(&p->VersionForMIX);
    }

    internal static unsafe void Destructor(CMF_FileInfoForFIX* p)
    {
        ReleaseObjID(&p->ObjFileVer.ObjId);
        ReleaseFileVer(&p->ObjFileVer.FileVer);
        ReleaseTimestamp(&p->VersionForFIX);
    }

    internal static unsafe void Destructor(CMF_RepositoryIndexerOptions* p)
    {
        ReleaseSlot(&p->IndexInfo.ExternalRepository);
        ReleaseArray(&p->RelevantObjectTypes.Items, &p->RelevantObjectTypes.Count);
    }

    internal static unsafe void Destructor(CMF_FolderData* p)
    {
        Destructor(&p->Folder);
    }

    internal static unsafe void Destructor(CMF_ExtObjectInfo* p)
    {
        ReleaseObjectLevelInfo(&p->ObjectLevelInfo);
        // The latest-version info is torn down in place. If the converter left it empty, its slots
        // are all zero.
        Destructor(&p->LatestObjectVersionInfo.ObjectData);
        Destructor(&p->OriginalObjVer);
    }

    internal static unsafe void Destructor(CMF_VersionVisibilityCheckResult* p)
    {
        Destructor(&p->ObjVer);
        // As with ObjectData above, a zero slot means no latest visible version was written.
        // Otherwise the ObjVer's contents are released before its block is freed.
        if (p->LatestVisibleVersion.Value != 0)
        {
            Destructor((CMF_ObjVer*)p->LatestVisibleVersion.Value);
            ReleaseSlot(&p->LatestVisibleVersion.Value);
        }
    }

    internal static unsafe void Destructor(CMF_SearchResultsItem* p)
    {
        Destructor(&p->ObjectVersionEx);
    }

    internal static unsafe void Destructor(CMF_Folder* p)
    {
        ReleaseRepositoryId(&p->ID);
        ReleaseSlot(&p->Name);
    }

    internal static unsafe void Destructor(CMF_PluginInfo* p)
    {
        ReleaseSlot(&p->Name);
        ReleaseSlot(&p->Path);
    }

    internal static unsafe void Destructor(CMF_PropertyValueSuggestion* p)
    {
        ReleaseTypedValue(&p->PropertyValue.Value);
    }

    internal static unsafe void Destructor(CMF_RepositoryACLSubject* p)
    {
        ReleaseSlot(&p->RepositoryDisplayName);
        ReleaseSlot(&p->RepositoryName);
        ReleaseSlot(&p->RepositorySubjectId);
        ReleaseSlot(&p->RepositorySubjectName);
    }

    /// <summary>
    /// An access control entry owns no memory: its subject and permissions are plain values.
    /// </summary>
    internal static unsafe void Destructor(CMF_AccessControlEntry* p)
    {
    }

    internal static unsafe void Destructor(CMF_AuxObjectIndexerSettings* p)
    {
        ReleaseSlot(&p->IndexerId);
        CMF_FolderArray* folders = GetExternalRepositoryPaths(p);
        // The loop runs twice. Its increment switches folders to the exclude list after the first
        // pass, so the included paths are released first and then the excluded ones.
        for (int list = 0; list < 2; list++, folders = GetExternalRepositoryPathsToExclude(p))
        {
            for (uint i = 0; i < folders->Count; i++)
            {
                // Each folder owns a repository id and a name. They are released before the folder
                // array is freed.
                Destructor((CMF_Folder*)folders->Items + i);
            }
            ReleaseArray(&folders->Items, &folders->Count);
        }
        ReleaseArray(&p->ObjectTypeFilter.Items, &p->ObjectTypeFilter.Count);
        CMF_StringArray* texts = &p->RequiredFileExtensions;
        // The same two-pass pattern covers the required extensions and then the ignored ones. Each
        // element's text is freed before the array block is freed.
        for (int list = 0; list < 2; list++, texts = &p->IgnoredFileExtensions)
        {
            for (uint i = 0; i < texts->Count; i++)
            {
                ReleaseSlot(&((CMF_String*)texts->Items + i)->Value);
            }
            ReleaseArray(&texts->Items, &texts->Count);
        }
    }

    internal static unsafe void Destructor(CMF_RepositoryUserGroup* p)
    {
        Destructor(&p->Group);
        for (uint i = 0; i < p->MemberCount; i++)
        {
            // Each member subject owns four texts, so each member is released before the member
            // block is freed.
            Destructor((CMF_RepositoryACLSubject*)p->Members + i);
        }
        ReleaseArray(&p->Members, &p->MemberCount);
    }

    internal static unsafe void Destructor(RegisterServerHelper.KeyValuePair* p)
    {
        ReleaseSlot(&p->Key);
        ReleaseSlot(&p->Value);
    }

    internal static unsafe void Destructor(CManagedError.CManagedException.CErrorLineData* p)
    {
        // These texts are BSTRs, so they go through SysFreeString rather than free.
        SysFreeString((uint)p->Method);
        SysFreeString((uint)p->FileName);
        p->Method = 0;
        p->FileName = 0;
    }

    internal static unsafe void Destructor(CManagedError.CManagedException* p)
    {
        SysFreeString((uint)p->Message);
        SysFreeString((uint)p->TypeName);
        SysFreeString((uint)p->Source);
        SysFreeString((uint)p->StackTrace);
        // The slots are zeroed after the frees, so the exception no longer points at freed
        // strings.
        p->Message = p->TypeName = p->Source = p->StackTrace = 0;
        for (int i = 0; i < p->LineCount; i++)
        {
            // Lines is an array of 32-bit pointers, each to a separately allocated line record.
            // Each record's strings are freed, then the record, and then, after the loop, the
            // pointer array.
            CManagedError.CManagedException.CErrorLineData* line = (CManagedError.CManagedException.CErrorLineData*)((int*)p->Lines)[i];
            Destructor(line);
            free(line);
        }
        free((void*)p->Lines);
        p->Lines = 0;
        p->LineCount = 0;
    }

    /// <summary>
    /// A vector teardown: frees the element buffer and empties the vector.
    /// </summary>
    private static unsafe void ReleaseVector(int* vector)
    {
        // Only the first of the three words points to a block that is freed. All three are zeroed,
        // which leaves the vector empty.
        free((void*)vector[0]);
        vector[0] = vector[1] = vector[2] = 0;
    }

    internal static unsafe void Destructor(std.co* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.cw* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.cg* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.bu* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.cb* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.cd* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.ca* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.br* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.bp* p)
    {
        ReleaseVector((int*)p);
    }

    internal static unsafe void Destructor(std.bw* p)
    {
        ReleaseVector((int*)p);
    }

    /// <summary>
    /// A shared-pointer teardown: drops one owner; the last one frees the host's GCHandle, the
    /// host and the control block.
    /// </summary>
    private static unsafe void ReleaseHostPointer(int* pointer)
    {
        int* host = (int*)pointer[0];
        int* control = (int*)pointer[1];
        // The decrement is atomic, so only one of several owners releasing at the same time sees
        // zero and frees the blocks. For example, a count of 2 drops to 1 and frees nothing, while
        // a count of 1 drops to 0 and frees.
        if (control != null && Interlocked.Decrement(ref *control) == 0)
        {
            if (host != null && *host != 0)
            {
                // The host's first word holds a GCHandle. Freeing the handle releases the managed
                // host object it pins or roots.
                GCHandle.FromIntPtr(new IntPtr(*host)).Free();
            }
            free(host);
            free(control);
        }
        // Both words are zeroed even when other owners remain, so this owner cannot decrement the
        // count a second time.
        pointer[0] = pointer[1] = 0;
    }

    internal static unsafe void Destructor(std.ContentProviderHostPtr* p)
    {
        ReleaseHostPointer((int*)p);
    }

    internal static unsafe void Destructor(std.EventReceiverHostPtr* p)
    {
        ReleaseHostPointer((int*)p);
    }

    internal static unsafe void Destructor(std.ServerApplicationHostPtr* p)
    {
        ReleaseHostPointer((int*)p);
    }

    internal static unsafe void Destructor(std.VaultHostPtr* p)
    {
        ReleaseHostPointer((int*)p);
    }
}
