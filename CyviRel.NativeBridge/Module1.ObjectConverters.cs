/*
 * Copies data between managed CyviRel.Common.Types objects and native CMF_ structures through
 * overloaded ConvertToNative and ConvertFromNative methods on the partial class Module1. Packed
 * flag words are split bit by bit, and null-terminated string pointers become strings or null.
 * Nested structures are handled by calling the overload for each member, often after casting the
 * managed object to its base type to fill the inherited part first. The pointer-returning
 * ConvertFromNative wrappers allocate an object and fill it through the in-place overload, and the
 * array readers append to a caller-supplied collection. Tagged values such as timestamps and
 * search engine options switch on their type and write the native tag after the payload.
 */
using System;

internal partial class Module1
{
    /// <summary>
    /// Each capability is one bit of the native word, starting from bit 0; the unsigned value is
    /// shifted right and masked to read one bit. For example, 0x5 (binary 101) sets CanHaveHistory
    /// and EditableOldVersionDetails and clears the others. Bits above bit 13 are ignored, and
    /// target must already exist because only its properties are assigned.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.ObjectCapabilityFlags target)
    {
        target.CanHaveHistory = (*source & 1) != 0;
        target.CanHaveRelationships = (*source >> 1 & 1) != 0;
        target.EditableOldVersionDetails = (*source >> 2 & 1) != 0;
        target.CanBeDeleted = (*source >> 3 & 1) != 0;
        target.CanBeDestroyed = (*source >> 4 & 1) != 0;
        target.CanBeUndeleted = (*source >> 5 & 1) != 0;
        target.CanBeRenamed = (*source >> 6 & 1) != 0;
        target.EditableMetadata = (*source >> 7 & 1) != 0;
        target.EditableAssignments = (*source >> 8 & 1) != 0;
        target.EditableWorkflows = (*source >> 9 & 1) != 0;
        target.EditableFiles = (*source >> 10 & 1) != 0;
        target.EditableVersionComments = (*source >> 11 & 1) != 0;
        target.SingleFileMultiFileConversion = (*source >> 12 & 1) != 0;
        target.AddAndRemoveFiles = (*source >> 13 & 1) != 0;

    }
    /// <summary>
    /// Fills a native object-data block for the indexer member by member, handing each nested value
    /// to its own ConvertToNative overload and writing into the fields of the caller-owned target
    /// in place.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjectDataForIX source, CMF_ObjectDataForIX* target)
    {
        ConvertToNative(source.PrimaryId, &(target->PrimaryId));
        target->Destroyed = source.Destroyed;
        ConvertToNative(source.ObjectData, &(target->ObjectData));        
        // The version comment history has no single overload here, so its property definition ID
        // and its value are copied into the embedded native property value separately.
        CyviRel.Common.Types.PropertyValue commentHistory = source.VersionCommentHistory;
        CMF_PropertyValue* nativeCommentHistory = &(target->VersionCommentHistory);
        nativeCommentHistory->PropertyDef = commentHistory.PropertyDef;
        ConvertToNative(commentHistory.Value, &(nativeCommentHistory->Value));
        ConvertToNative(source.UpdatedFiles, &(target->UpdatedFiles));
        ConvertToNative(source.ObjIdAliases, &(target->ObjIdAliases));
        ConvertToNative(source.IndexMetadata, &(target->IndexMetadata));

    }
    /// <summary>
    /// Reads only the three low bits of the request word: bit 0 object info, bit 1 property values,
    /// bit 2 ACL. A value of 6 therefore requests property values and the ACL but not object info.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.ObjectDataRequestFlags target)
    {
        target.ObjectInfoRequested = (*source & 1) != 0;
        target.PropertyValuesRequested = (*source >> 1 & 1) != 0;
        target.AclRequested = (*source >> 2 & 1) != 0;
    }
    /// <summary>
    /// Allocates a new managed object type and fills it through the in-place overload, so both
    /// paths share one mapping.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ObjectTypeBasic ConvertFromNative(CMF_ObjectTypeBasic* source)
    {
        CyviRel.Common.Types.ObjectTypeBasic objectType = new CyviRel.Common.Types.ObjectTypeBasic();
        ConvertFromNative(source, objectType);
        return objectType;
    }
    /// <summary>
    /// Copies an object type from native memory into an existing managed instance; string fields
    /// become null when their native pointer is null, and the integer flags become booleans by
    /// testing for non-zero.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjectTypeBasic* source, CyviRel.Common.Types.ObjectTypeBasic target)
    {
        CyviRel.Common.Types.AccessControlList newObjectsAcl = null;
        target.ID = source->ID;
        // new string(char*) reads UTF-16 characters up to the first null character, so the native
        // string must be terminated; a null pointer yields null instead of an empty string.
        target.Name = (uint)source->Name != 0U ? new string((char*)source->Name) : null;
        // The object type flags are a packed word, unpacked by the uint* overload into the
        // existing ObjectTypeFlags instance.
        ConvertFromNative(&(source->ObjectTypeFlags), target.ObjectTypeFlags);
        target.ValueListName = (uint)source->ValueListName != 0 ? new string((char*)source->ValueListName) : null;
        target.RealObjectType = source->RealObjectType != 0;
        target.Hierarchical = source->Hierarchical != 0;
        target.HasOwner = source->HasOwner != 0;
        target.Owner = source->Owner;
        target.OwnerPropertyDef = source->OwnerPropertyDef;
        target.DefaultPropertyDef = source->DefaultPropertyDef;
        // The main ACL is filled into the instance target already holds, whereas the ACL for new
        // objects below goes through a ref overload.
        ConvertFromNative(&(source->AccessControlList), target.AccessControlList);
        // The ref overload can replace the object it receives, so the current value is read into a
        // local, passed by ref, and whatever comes back is stored on target.
        newObjectsAcl = target.AccessControlListForNewObjects;
        ConvertFromNative(&(source->AccessControlListForNewObjects), ref newObjectsAcl);
        target.AccessControlListForNewObjects = newObjectsAcl;

        // The Guid is built from the native Data1, Data2 and Data3 fields plus the eight Data4
        // bytes in order, matching the field order of the Guid constructor.
        target.Guid = new Guid(source->GUID.Data1, source->GUID.Data2, source->GUID.Data3, source->GUID.Data4[0], source->GUID.Data4[1], source->GUID.Data4[2], source->GUID.Data4[3], source->GUID.Data4[4], source->GUID.Data4[5], source->GUID.Data4[6], source->GUID.Data4[7]);

    }
    /// <summary>
    /// Unpacks bits 0 through 7 of the native object type flags word into the eight boolean
    /// properties; higher bits are not read.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.ObjectTypeFlags target)
    {
        target.CanHaveFiles = (*source & 1) != 0;
        target.AllowAdding = (*source >> 1 & 1) != 0;
        target.IsExternal = (*source >> 2 & 1) != 0;
        target.ShowCreationCommandInTaskPane = (*source >> 3 & 1) != 0;
        target.ExternalConnectionDisabled = (*source >> 4 & 1) != 0;
        target.IsTranslatable = (*source >> 5 & 1) != 0;
        target.SeparatePropertyStorage = (*source >> 6 & 1) != 0;
        target.DisallowAsGroupingLevel = (*source >> 7 & 1) != 0;
    }
    /// <summary>
    /// Writes both halves of the object/file version pair by handing each to the overload for its
    /// type.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjFileVer source, CMF_ObjFileVer* target)
    {
        ConvertToNative(source.ObjId, &(target->ObjId));
        ConvertToNative(source.FileVer, &(target->FileVer));
    }
    /// <summary>
    /// Allocates a fresh ObjFileVer and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ObjFileVer ConvertFromNative(CMF_ObjFileVer* source)
    {
        CyviRel.Common.Types.ObjFileVer objFileVer = new CyviRel.Common.Types.ObjFileVer();
        ConvertFromNative(source, objFileVer);
        return objFileVer;
    }
    /// <summary>
    /// Fills the ObjId and FileVer objects that target already holds rather than replacing them.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjFileVer* source, CyviRel.Common.Types.ObjFileVer target)
    {
        ConvertFromNative(&(source->ObjId), target.ObjId);
        ConvertFromNative(&(source->FileVer), target.FileVer);
    }
    /// <summary>
    /// Creates an empty collection and appends count converted versions to it through the overload
    /// below.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ObjVerCollection ConvertFromNative(uint count, CMF_ObjVer* sourceArray)
    {
        CyviRel.Common.Types.ObjVerCollection objVers = new CyviRel.Common.Types.ObjVerCollection();
        ConvertFromNative(count, sourceArray, objVers);
        return objVers;
    }
    /// <summary>
    /// Walks count consecutive native ObjVer structures from sourceArray, converting each into a
    /// new managed ObjVer and appending it; earlier contents of arrTarget are kept. With count 3,
    /// elements 0, 1 and 2 are appended in that order.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint count, CMF_ObjVer* sourceArray, CyviRel.Common.Types.ObjVerCollection arrTarget)
    {
        // The do-while loop runs its body before testing, so this guard is what stops a count of 0
        // from reading sourceArray at all.
        if (0 < count)
        {
            uint remaining = count;
            CMF_ObjVer* current = sourceArray;
            do
            {
                CyviRel.Common.Types.ObjVer objVer = new CyviRel.Common.Types.ObjVer();
                ConvertFromNative(current, objVer);
                arrTarget.Add(objVer);
                ++current;
                --remaining;
            }
            while (0 < remaining);
        }
    }
    /// <summary>
    /// Fills the native object version data block member by member, mirroring the object-data
    /// converter above but with property values and MIX version info.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjVerDataForMIX source, CMF_ObjVerDataForMIX* target)
    {
        ConvertToNative(source.ObjVerInfoForMIX, &(target->ObjVerInfoForMIX));
        ConvertToNative(source.ObjectData, &(target->ObjectData));
        ConvertToNative(source.PropertyValues, &(target->PropertyValues));
        // The managed property is named VersionCommnentHistory; its property definition and value
        // are copied into the native VersionCommentHistory field separately.
        CyviRel.Common.Types.PropertyValue commentHistory = source.VersionCommnentHistory;
        CMF_PropertyValue* nativeCommentHistory = &(target->VersionCommentHistory);
        nativeCommentHistory->PropertyDef = commentHistory.PropertyDef;
        ConvertToNative(commentHistory.Value, &(nativeCommentHistory->Value));
    }
    /// <summary>
    /// Appends one managed PropertyValue per native element, copying the property definition ID and
    /// converting the value into the instance that each new PropertyValue already holds. Existing
    /// entries in arrTarget are kept, and a ValueCount of 0 adds nothing.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_PropertyValueArray* arrSource, CyviRel.Common.Types.PropertyValueCollection arrTarget)
    {
        CyviRel.Common.Types.PropertyValue propertyValue;
        uint count;
        CMF_PropertyValue* values;
        values = arrSource->Values;
        // The count is stored and tested in one expression; the do-while body runs only when it is
        // above zero.
        if ((count = arrSource->ValueCount) > 0U)
        {
            CMF_PropertyValue* current = values;
            uint remaining = count;
            do
            {
                propertyValue = new CyviRel.Common.Types.PropertyValue();
                propertyValue.PropertyDef = current->PropertyDef;
                ConvertFromNative(&(current->Value), propertyValue.Value);
                arrTarget.Add(propertyValue);
                ++current;
                --remaining;
            }
            while (0 < remaining);
        }
    }
    /// <summary>
    /// Allocates a new request object and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.AutomaticMetadataRequest ConvertFromNative(CMF_AutomaticMetadataRequest* source)
    {
        CyviRel.Common.Types.AutomaticMetadataRequest request = new CyviRel.Common.Types.AutomaticMetadataRequest();
        ConvertFromNative(source, request);
        return request;
    }
    /// <summary>
    /// Copies an automatic metadata request into an existing managed object; the two list
    /// properties are cleared first so that reusing target does not leave earlier entries, while
    /// other members are filled in place.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_AutomaticMetadataRequest* source, CyviRel.Common.Types.AutomaticMetadataRequest target)
    {
        // Clearing before the loop means a native count of 0 leaves the list empty rather than
        // unchanged.
        target.UploadSessionIds.Clear();
        uint serviceIndex;
        uint sessionIndex = 0;
        if (0 < source->UploadSessionIdCount)
            do
            {
                // The native pointer is read as an array of 32-bit signed integers, and element
                // sessionIndex is added; with a count of 2, elements 0 and 1 are appended in
                // order.
                target.UploadSessionIds.Add(((int*)source->UploadSessionIds)[sessionIndex]);
                ++sessionIndex;
            }
            while (sessionIndex < source->UploadSessionIdCount);

        target.ObjectType = source->ObjectType;
        // The ObjVer and PropertyValues instances already on target are filled in place; the
        // property values are appended after any entries the collection already holds.
        ConvertFromNative(&(source->ObjVer), target.ObjVer);
        ConvertFromNative(&(source->PropertyValues), target.PropertyValues);
        target.IntelligenceServices.Clear();
        serviceIndex = 0;
        if (0 < source->IntelligenceServicesCount)
            do
            {
                // The native services pointer is an array of CMF_String structures; element
                // serviceIndex is located by pointer arithmetic and its Value is read as a
                // null-terminated string.
                target.IntelligenceServices.Add(new string((char*)(((CMF_String*)source->IntelligenceServices + serviceIndex)->Value)));
                ++serviceIndex;
            }
            while (serviceIndex < source->IntelligenceServicesCount);

        // A null CustomData pointer maps to a null string rather than an empty one.
        uint customDataPointer = (uint)source->CustomData;
        target.CustomData = customDataPointer != 0 ? new string((char*)customDataPointer) : null;

    }
    /// <summary>
    /// Writes the extended object info into the caller's native structure, converting the
    /// object-level info, latest version info and original version through their own overloads.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ExtObjectInfo source, CMF_ExtObjectInfo* target)
    {
        target->ObjectVisible = source.ObjectVisible;
        ConvertToNative(source.ObjectLevelInfo, &(target->ObjectLevelInfo));
        target->LatestVisible = source.LatestVisible;
        ConvertToNative(source.LatestObjectVersionInfo, &(target->LatestObjectVersionInfo));
        ConvertToNative(source.OriginalObjVer, &(target->OriginalObjVer));
    }
    /// <summary>
    /// Copies a file identifier; FileIdType is cast straight to the managed enum without a range
    /// check, and RepositoryFileId becomes null when its pointer is null.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_FileID* source, CyviRel.Common.Types.FileId target)
    {
        target.FileIdType = (CyviRel.Common.Types.FileIdType)source->FileIdType;
        target.File = source->File;
        target.RepositoryFileId = (uint)source->RepositoryFileId != 0 ? new string((char*)source->RepositoryFileId) : null;
    }
    /// <summary>
    /// Allocates a fresh FileVer and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.FileVer ConvertFromNative(CMF_FileVer* source)
    {
        CyviRel.Common.Types.FileVer fv = new CyviRel.Common.Types.FileVer();
        ConvertFromNative(source, fv);
        return fv;
    }
    /// <summary>
    /// Fills the FileId already held by target first, then the version type, number, repository
    /// version string and sort key.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_FileVer* source, CyviRel.Common.Types.FileVer target)
    {
        ConvertFromNative(&(source->FileID), target.FileId);
        target.FileVerType = (CyviRel.Common.Types.FileVerType)source->FileVerType;
        target.FileVersion = source->FileVersion;
        target.RepositoryFileVersionId = (uint)source->RepositoryFileVersionId != 0 ? new string((char*)source->RepositoryFileVersionId) : null;
        target.VersionSortKey = source->VersionSortKey;
    }
    /// <summary>
    /// Packs the item flags into one native word, starting from 0 so bits from an earlier value
    /// never survive. IsStub with IsView gives 1 | 128 = 129. Bit 5 (value 32) is never set, and
    /// bits above 8 stay clear.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ItemFlags source, uint* target)
    {
        *target = 0;
        if (source.IsStub)
            *target |= 1;
        if (source.IsDeleted)
            *target |= 2;
        if (source.IsAccessedByValid)
            *target |= 4;
        if (source.HasSharedFiles)
            *target |= 8;
        if (source.IsConflict)
            *target |= 16;
        if (source.IsNormal)
            *target |= 64;
        if (source.IsView)
            *target |= 128;
        if (source.HasExternalData)
            *target |= 256;
    }
    /// <summary>
    /// Unpacks the same bit layout the writer above uses: bits 0 to 4 and 6 to 8, with bit 5 not
    /// read, so a native word with value 32 set reads back the same as without it.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.ItemFlags target)
    {
        target.IsStub = (*source & 1) != 0;
        target.IsDeleted = (*source >> 1 & 1) != 0;
        target.IsAccessedByValid = (*source >> 2 & 1) != 0;
        target.HasSharedFiles = (*source >> 3 & 1) != 0;
        target.IsConflict = (*source >> 4 & 1) != 0;
        target.IsNormal = (*source >> 6 & 1) != 0;
        target.IsView = (*source >> 7 & 1) != 0;
        target.HasExternalData = (*source >> 8 & 1) != 0;
    }
    /// <summary>
    /// Allocates a new ItemInfo and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ItemInfo ConvertFromNative(CMF_ItemInfo* source)
    {
        CyviRel.Common.Types.ItemInfo ii = new CyviRel.Common.Types.ItemInfo();
        ConvertFromNative(source, ii);
        return ii;
    }
    /// <summary>
    /// Fills an existing ItemInfo: the object ID in place, the name and icon ID as nullable
    /// strings, the external ID info through CopyExtIdInfo, which receives the whole source
    /// structure, the Guid field by field, and the flags word through the ItemFlags unpacker.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ItemInfo* source, CyviRel.Common.Types.ItemInfo target)
    {
        ConvertFromNative((&(source->ObjID)), target.ObjID);
        target.Name = (uint)source->Name != 0 ? new string((char*)source->Name) : null;
        CopyExtIdInfo(source, target.ExtIdInfo);
        target.Guid = new Guid(source->GUID.Data1, source->GUID.Data2, source->GUID.Data3, source->GUID.Data4[0], source->GUID.Data4[1], source->GUID.Data4[2], source->GUID.Data4[3], source->GUID.Data4[4], source->GUID.Data4[5], source->GUID.Data4[6], source->GUID.Data4[7]);
        ConvertFromNative(&(source->Flags), target.ItemFlags);
        target.IconID = (uint)source->IconID != 0 ? new string((char*)source->IconID) : null;
    }
    /// <summary>
    /// A Lookup is written as its ItemInfo base part plus a version; the cast selects the ItemInfo
    /// overload for the base part.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.Lookup source, CMF_Lookup* target)
    {
        ConvertToNative((CyviRel.Common.Types.ItemInfo)source, &(target->ItemInfo));
        ConvertToNative(source.Version, &(target->Version));
    }
    /// <summary>
    /// Reads the inverse of the writer above: the base ItemInfo is filled first, then the Version
    /// object already on target.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_Lookup* source, CyviRel.Common.Types.Lookup target)
    {
        ConvertFromNative((&(source->ItemInfo)), (CyviRel.Common.Types.ItemInfo)target);
        ConvertFromNative((&(source->Version)), target.Version);
    }
    /// <summary>
    /// Allocates a new ObjectFile and fills it from the native file structure through the
    /// ConvertFromNative(CMF_File*, ...) overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ObjectFile ConvertFromNative(CMF_File* source)
    {
        CyviRel.Common.Types.ObjectFile of = new CyviRel.Common.Types.ObjectFile();
        ConvertFromNative(source, of);
        return of;
    }
    /// <summary>
    /// Writes the ObjectVersion base part through its own overload, selected by the cast, and then
    /// the extra object-level info.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjectVersionEx source, CMF_ObjectVersionEx* target)
    {
        ConvertToNative((CyviRel.Common.Types.ObjectVersion)source, &(target->ObjectVersion));
        ConvertToNative(source.ObjectLevelInfo, &(target->ObjectLevelInfo));
    }
    /// <summary>
    /// Fills the ObjectVersion base part of target and then the ObjectLevelInfo instance it already
    /// holds.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjectVersionEx* source, CyviRel.Common.Types.ObjectVersionEx target)
    {
        ConvertFromNative((&(source->ObjectVersion)), (CyviRel.Common.Types.ObjectVersion)target);
        ConvertFromNative((&(source->ObjectLevelInfo)), target.ObjectLevelInfo);
    }
    /// <summary>
    /// Builds on the ObjectVersionEx writer and adds the property values and the ACL into their
    /// native fields.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjectVersionExWithProperties source, CMF_ObjectVersionExWP* target)
    {
        ConvertToNative((CyviRel.Common.Types.ObjectVersionEx)source, &(target->ObjectVersionEx));
        ConvertToNative(source.PropertyValues, &(target->PropertyValues));
        ConvertToNative(source.Acl, &(target->Acl));
    }
    /// <summary>
    /// Packs three booleans into bits 0 to 2 of a word that is first cleared; IsCompleted with
    /// IsCompletedByRejecting gives 1 | 4 = 5.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjectVersionFlags source, uint* target)
    {
        *target = 0;
        if (source.IsCompleted)
            *target |= 1;
        if (source.HasRelatedObjects)
            *target |= 2;
        if (source.IsCompletedByRejecting)
            *target |= 4;
    }
    /// <summary>
    /// Reads back bits 0 to 2 in the same positions the writer above sets; other bits are ignored.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.ObjectVersionFlags target)
    {
        target.IsCompleted = (*source & 1) != 0;
        target.HasRelatedObjects = (*source >> 1 & 1) != 0;
        target.IsCompletedByRejecting = (*source >> 2 & 1) != 0;
    }
    /// <summary>
    /// An ObjID is stored natively as an item ID (repository ID plus numeric ID) and an object
    /// type; the casts pick the base-class views of the managed object that carry each part.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjID source, CMF_ObjID* target)
    {
        ConvertToNative((CyviRel.Common.Types.ExternalRepositoryID)source, &(target->ItemID.RepositoryID));
        target->ItemID.ID = ((CyviRel.Common.Types.ItemID)source).ID;
        target->Type = source.Type;
    }
    internal static unsafe CyviRel.Common.Types.ObjID ConvertFromNative(CMF_ObjID* source)
    {
        CyviRel.Common.Types.ObjID oi = new CyviRel.Common.Types.ObjID();
        ConvertFromNative(source, oi);
        return oi;
    }
    /// <summary>
    /// Fills the repository ID and numeric item ID through the base-class views of target, then the
    /// object type.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjID* source, CyviRel.Common.Types.ObjID target)
    {
        ConvertFromNative((&(source->ItemID.RepositoryID)), (CyviRel.Common.Types.ExternalRepositoryID)target);
        ((CyviRel.Common.Types.ItemID)target).ID = source->ItemID.ID;
        target.Type = source->Type;
    }
    /// <summary>
    /// An ObjVer is written as its ObjID base part followed by its version.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjVer source, CMF_ObjVer* target)
    {
        ConvertToNative((CyviRel.Common.Types.ObjID)source, &(target->ObjID));
        ConvertToNative(source.Version, &(target->Version));
    }
    /// <summary>
    /// Allocates a new ObjVer and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ObjVer ConvertFromNative(CMF_ObjVer* source)
    {
        CyviRel.Common.Types.ObjVer objVer = new CyviRel.Common.Types.ObjVer();
        ConvertFromNative(source, objVer);
        return objVer;
    }
    /// <summary>
    /// Fills the ObjID base part and then the Version object that target already holds.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjVer* source, CyviRel.Common.Types.ObjVer target)
    {
        ConvertFromNative((&(source->ObjID)), (CyviRel.Common.Types.ObjID)target);
        ConvertFromNative((&(source->Version)), target.Version);
    }
    /// <summary>
    /// Copies the version number and sort key directly, reads the repository version ID as a
    /// nullable string, and casts the specifier to the managed enum without a range check.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ObjVerVersion* source, CyviRel.Common.Types.ObjVerVersion target)
    {
        target.Version = source->Version;
        target.RepositoryObjectVersionId = (uint)source->RepositoryObjectVersionId != 0 ? new string((char*)source->RepositoryObjectVersionId) : null;
        target.SortKey = source->SortKey;
        target.VersionSpecifier = (CyviRel.Common.Types.ObjVerVersionType)source->VersionSpecifier;
    }
    /// <summary>
    /// Allocates a new PropertyDef and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.PropertyDef ConvertFromNative(CMF_PropertyDef* source)
    {
        CyviRel.Common.Types.PropertyDef pd = new CyviRel.Common.Types.PropertyDef();
        ConvertFromNative(source, pd);
        return pd;
    }
    /// <summary>
    /// Copies a property definition into an existing managed instance; integer flags become
    /// booleans by testing for non-zero, and the data type and automatic value type are cast
    /// straight to their managed enums.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_PropertyDef* source, CyviRel.Common.Types.PropertyDef target)
    {
        CyviRel.Common.Types.AccessControlList acl = null;
        target.ID = source->ID;
        target.Name = (uint)source->Name != 0 ? new string((char*)source->Name) : null;
        target.Datatype = (CyviRel.Common.Types.DataType)source->Datatype;
        target.IsBasedOnValueList = source->IsBasedOnValueList != 0;
        target.ValueList = source->ValueList;
        target.AllowForAllObjectTypes = source->AllowForAllObjectTypes != 0;
        target.AllowedObjectType = source->AllowedObjectType;
        target.AutomaticPropertyValueType = (CyviRel.Common.Types.AutomaticPropertyValueType)source->AutomaticPropertyValueType;
        target.IsPredefinedPropertyDef = source->IsPredefinedPropertyDef != 0;
        target.IsOwnerPropertyDef = source->IsOwnerPropertyDef != 0;
        target.IsDefaultPropertyDef = source->IsDefaultPropertyDef != 0;
        acl = target.Acl;
        // As with the object type ACL above, the ref overload may hand back a different instance,
        // so the returned reference is stored back on target.
        ConvertFromNative(&(source->Acl), ref acl);
        target.Acl = acl;
    }
    /// <summary>
    /// Allocates a new ACL subject and fills it through the in-place overload.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.RepositoryAclSubject ConvertFromNative(CMF_RepositoryACLSubject* source)
    {
        CyviRel.Common.Types.RepositoryAclSubject ras = new CyviRel.Common.Types.RepositoryAclSubject();
        ConvertFromNative(source, ras);
        return ras;
    }
    internal static unsafe void ConvertFromNative(CMF_RepositoryACLSubject* source, CyviRel.Common.Types.RepositoryAclSubject target)
    {
        // Both subject types are cast from the native integers to the same managed enum; each of
        // the four string pointers becomes null when it is null.
        target.RepositorySubjectType = (CyviRel.Common.Types.Acl.AccessControlEntrySubjectType)source->RepositorySubjectType;
        target.RepositoryDisplayName = (uint)source->RepositoryDisplayName != 0 ? new string((char*)source->RepositoryDisplayName) : null;
        target.RepositoryName = (uint)source->RepositoryName != 0 ? new string((char*)source->RepositoryName) : null;
        target.RepositorySubjectId = (uint)source->RepositorySubjectId != 0 ? new string((char*)source->RepositorySubjectId) : null;
        target.RepositorySubjectName = (uint)source->RepositorySubjectName != 0 ? new string((char*)source->RepositorySubjectName) : null;
        target.InternalSubjectType = (CyviRel.Common.Types.Acl.AccessControlEntrySubjectType)source->InternalSubjectType;
        target.InternalSubjectId = source->InternalSubjectId;
    }
    /// <summary>
    /// Writes indexer options into the caller's structure; the partitioning rule is copied field by
    /// field into the embedded native rule rather than through an overload.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.RepositoryIndexerOptions source, CMF_RepositoryIndexerOptions* target)
    {
        ConvertToNative(source.IndexInfo, &(target->IndexInfo));
        target->IndexAccessControlLists = source.IndexAccessControlLists;
        CyviRel.Common.Types.IndexerPartitioningRule rule;
        CMF_IndexerPartitioningRule* nativeRule = &(target->PartitioningRule);
        rule = source.PartitioningRule;
        // The partitioning mode is stored as its integer enum value, and the partition count is
        // cast to int before it is stored.
        nativeRule->PartitioningMode = (int)rule.PartitioningMode;
        nativeRule->PartitionCount = (int)rule.PartitionCount;
        ConvertToNative(source.SearchEngineOptions, &(target->SearchEngineOptions));
        ConvertToNative(source.RelevantObjectTypes, &(target->RelevantObjectTypes));
    }

    /// <summary>
    /// Runs Destructor on the native user group and then, only when bit 0 of flags is set, frees
    /// the block with delete; the pointer is returned either way.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_RepositoryUserGroup* p, uint flags)
    {
        Destructor(p);
        // Without bit 0 the object is only destroyed, leaving its memory for the caller to release
        // or reuse.
        if ((flags & 1U) != 0U)
        {
            delete(p, 36U);
        }
        return (void*)p;
    }
    /// <summary>
    /// Writes the ObjectVersionEx base part through its overload and then the relevance score.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.SearchResultsItem source, CMF_SearchResultsItem* target)
    {
        ConvertToNative((CyviRel.Common.Types.ObjectVersionEx)source, &(target->ObjectVersionEx));
        target->Score = source.Score;
    }
    /// <summary>
    /// Builds a new search result by filling its ObjectVersionEx base part from the embedded native
    /// structure and then copying the score.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.SearchResultsItem ConvertFromNative(CMF_SearchResultsItem* source)
    {
        CyviRel.Common.Types.SearchResultsItem ri = new CyviRel.Common.Types.SearchResultsItem();
        ConvertFromNative(&(source->ObjectVersionEx), (CyviRel.Common.Types.ObjectVersionEx)ri);
        ri.Score = source->Score;
        return ri;
    }
    /// <summary>
    /// Only the first byte of the native context is read; any non-zero value marks the intelligent
    /// metadata layer license as valid.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.ServiceHostInitializationContext ConvertFromNative(CMF_ServiceHostInitializationContext* source)
    {
        CyviRel.Common.Types.ServiceHostInitializationContext shic = new CyviRel.Common.Types.ServiceHostInitializationContext();
        shic.IntelligentMetadataLayerLicenseValid = *(byte*)source != 0;
        return shic;
    }
    /// <summary>
    /// Writes the checked version, the visibility flag and the latest visible version into the
    /// caller's structure.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.VersionVisibilityCheckResult source, CMF_VersionVisibilityCheckResult* target)
    {
        ConvertToNative(source.ObjVer, &(target->ObjVer));
        target->VersionVisible = source.VersionVisible;
        ConvertToNative(source.LatestVisibleVersion, &(target->LatestVisibleVersion));
    }
    /// <summary>
    /// Wraps a single native string pointer; a null pointer leaves Value null rather than empty.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.WrappedString ConvertFromNative(CMF_String* source)
    {
        uint valuePointer;
        CyviRel.Common.Types.WrappedString wrappedString = new CyviRel.Common.Types.WrappedString();
        valuePointer = (uint)source->Value;
        wrappedString.Value = valuePointer != 0U ? new string((char*)valuePointer) : null;
        return wrappedString;
    }
    /// <summary>
    /// Converts the subject through the subject overload below, which throws for pseudo-user and
    /// unrecognized subject types, and then stores the permissions.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.Acl.AccessControlEntry source, CMF_AccessControlEntry* target)
    {
        ConvertToNative(source.Subject, &(target->Subject));
        // The cast to short keeps only the low 16 bits of the permissions value.
        target->Permissions = (short)source.Permissions;
    }
    /// <summary>
    /// Writes a tagged native timestamp: the None and BinaryTime cases are handled by their
    /// setters, and the other cases convert their payload first and then store the type tag at the
    /// start of the native structure by casting the target pointer.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.LogicalTimestamp source, CMF_LogicalTimestamp* target)
    {
        switch (source.TimestampType)
        {
            case CyviRel.Common.Types.LogicalTimestampType.None:
                SetNone(target);
                break;
            case CyviRel.Common.Types.LogicalTimestampType.BinaryTime:
                SetBinaryTime(target);
                break;
            case CyviRel.Common.Types.LogicalTimestampType.SerialNumber:
                // The serial number is stored in the integer payload, and the managed integer
                // values are copied into its Value field.
                CMF_LogicalTimestampInteger* serialNumber = GetIntegerPayload(target);
                ConvertToNative(source.Value.Integer.Values, &(serialNumber->Value));
                *(CMF_LogicalTimestampType*)target = CMF_LogicalTimestampType.CMF_LTT_SerialNumber;
                break;
            case CyviRel.Common.Types.LogicalTimestampType.MThreeEvents:
                // MThreeEvents uses only the string part of the managed value and writes it into
                // the native string payload.
                CyviRel.Common.Types.LogicalTimestampString timestampString = source.Value.String;
                ConvertToNative(timestampString, GetStringPayload(target));
                *(CMF_LogicalTimestampType*)target = CMF_LogicalTimestampType.CMF_LTT_MThreeEvents;
                break;
            // CyviRelEventId carries both an integer part and a string part in one nested payload,
            // so both the integer and the string values are copied, and the tag is set only after
            // both.
            case CyviRel.Common.Types.LogicalTimestampType.CyviRelEventId:
                CMF_LogicalTimestampInteger* eventIdInteger = GetIntegerPayload(GetEventIdPayload(target));
                ConvertToNative(source.Value.Integer.Values, &(eventIdInteger->Value));
                CyviRel.Common.Types.LogicalTimestampString eventIdString = source.Value.String;
                ConvertToNative(eventIdString, GetStringPayload(GetEventIdPayload(target)));
                *(CMF_LogicalTimestampType*)target = CMF_LogicalTimestampType.CMF_LTT_CyviRelEventID;
                break;
            // Any managed timestamp type outside the five handled cases is rejected.
            default:
                throw new System.NotSupportedException();
        }
    }
    /// <summary>
    /// Reads a tagged native timestamp: GetTimestampType supplies the managed type, which then
    /// selects the payload to read. None and BinaryTime carry no payload, so Value is set to null
    /// for both.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_LogicalTimestamp* source, CyviRel.Common.Types.LogicalTimestamp target)
    {
        target.TimestampType = GetTimestampType(source);
        switch (target.TimestampType)
        {
            case CyviRel.Common.Types.LogicalTimestampType.None:
                target.Value = null;
                break;
            case CyviRel.Common.Types.LogicalTimestampType.BinaryTime:
                target.Value = null;
                break;
            // A new ValueData is created for each case that has a payload, so data from an earlier
            // Value is never mixed into the result.
            case CyviRel.Common.Types.LogicalTimestampType.SerialNumber:
                target.Value = new CyviRel.Common.Types.LogicalTimestamp.ValueData();
                target.Value.Integer = ConvertFromNative(GetIntegerPayload(source));
                break;
            // Only the string part is filled for MThreeEvents; the integer part of the new
            // ValueData is left as constructed.
            case CyviRel.Common.Types.LogicalTimestampType.MThreeEvents:
                target.Value = new CyviRel.Common.Types.LogicalTimestamp.ValueData();
                CMF_LogicalTimestampString* nativeString = GetStringPayload(source);
                CyviRel.Common.Types.LogicalTimestampString timestampString = new CyviRel.Common.Types.LogicalTimestampString();
                ConvertFromNative(nativeString, timestampString);
                target.Value.String = timestampString;
                break;
            // This is the inverse of the CyviRelEventId branch in the writer: a fresh ValueData
            // receives both the integer and the string part, read from the same nested native
            // payload.
            case CyviRel.Common.Types.LogicalTimestampType.CyviRelEventId:
                target.Value = new CyviRel.Common.Types.LogicalTimestamp.ValueData();
                target.Value.Integer = ConvertFromNative(GetIntegerPayload(GetEventIdPayload(source)));
                CMF_LogicalTimestampString* nativeEventIdString = GetStringPayload(GetEventIdPayload(source));
                CyviRel.Common.Types.LogicalTimestampString eventIdString = new CyviRel.Common.Types.LogicalTimestampString();
                ConvertFromNative(nativeEventIdString, eventIdString);
                target.Value.String = eventIdString;
                break;
            // A type tag outside the five handled cases throws after TimestampType has already
            // been assigned on target.
            default:
                throw new System.NotSupportedException();
        }
    }
    /// <summary>
    /// Maps a managed ACL subject to the native subject type and one data field: Everyone carries
    /// 0, User carries the user ID and UserGroup the group ID.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.Acl.AccessControlEntrySubject source, CMF_AccessControlSubject* target)
    {
        if (source.Type == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.Everyone)
        {
            target->SubjectType = CMF_AccessControlEntrySubjectType.CMF_ACESJ_Everyone;
            // Everyone names no specific user or group, so the data field is set to 0.
            target->SubjectData = 0;
        }
        else if (source.Type == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.User)
        {
            target->SubjectType = CMF_AccessControlEntrySubjectType.CMF_ACESJ_User;
            target->SubjectData = source.Data.User;
        }
        else if (source.Type == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.UserGroup)
        {
            target->SubjectType = CMF_AccessControlEntrySubjectType.CMF_ACESJ_UserGroup;
            target->SubjectData = source.Data.Group;
        }
        else if (source.Type == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.PseudoUser)
        {
            // Pseudo-user subjects cannot be written in this form, so the conversion throws
            // instead of writing a partial subject.
            throw new NotImplementedException("Pseudo user ACL conversion not implemented");
        }
        else
        {
            // UNKNOWN
            throw new NotImplementedException("Unknown ACL subject type");
        }
    }
    /// <summary>
    /// Writes the native search engine choice: the first two engines are set through their setters
    /// with no extra options, and ExtremeSearch5 carries Idol-specific options.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.SearchEngineOptions source, CMF_SearchEngineOptions* target)
    {
        switch (source.Engine)
        {
            case CyviRel.Common.Types.SearchEngine.MFileDBIndexer:
                {
                    SetMFileDBIndexer(target);
                    break;
                }
            case CyviRel.Common.Types.SearchEngine.Idol:
                {
                    SetIdol(target);
                    break;
                }
            // ExtremeSearch5 shares the Idol options layout; the options are written into the Idol
            // payload first and the engine tag is stored at the start of the structure afterwards.
            case CyviRel.Common.Types.SearchEngine.ExtremeSearch5:
                {
                    ConvertToNative(source.EngineSpecificOptions.Idol, GetIdolOptions(target));
                    *(CMF_SearchEngine*)target = CMF_SearchEngine.CMF_SE_ExtremeSearch5;
                    break;
                }
            // ExtremeSearch6 and ExtremeSearch7 are recognized engine values but throw
            // NotImplementedException, unlike unknown values, which throw NotSupportedException
            // below.
            case CyviRel.Common.Types.SearchEngine.ExtremeSearch6:
            case CyviRel.Common.Types.SearchEngine.ExtremeSearch7:
                {
                    throw new NotImplementedException();
                }
            default:
                {
                    throw new System.NotSupportedException();
                }
        }
    }
}
