/*
 * Describes the server's native records as explicit-offset structs, so the bridge can read and
 * write them through pointers at fixed 32-bit offsets. Larger records embed smaller ones by value:
 * CMF_ObjVer sits inside CMF_ObjectVersion, which sits inside CMF_ObjectVersionEx and
 * CMF_ObjectVersionExWP, so an inner field's absolute offset is the sum of the offsets along that
 * chain. Lists are an address slot followed by a uint count. A few records are unions that overlay
 * several payloads at one offset and pick one with a leading tag. A declared Size can run past the
 * last declared field, so that stepping through an array of these records moves by the full native
 * size.
 */
using System.Runtime.InteropServices;

// The server's native data structures as the bridge reads them: 32-bit layout, pointers in
// 4-byte int slots holding NativeHeap addresses. A string slot holds null-terminated UTF-16 text
// from NativeHeap.AllocateString that the structure owns; an array is an items slot plus a count.
// Sizes follow the sizes the deleting destructors free.

internal enum CMF_LogicalTimestampType
{
    /// <summary>
    /// The members take the implicit values 0 to 4 in declaration order, so the native code must
    /// use the same numbering. Reordering or inserting a member changes every value after it.
    /// </summary>
    CMF_LTT_None,
    CMF_LTT_BinaryTime,
    CMF_LTT_SerialNumber,
    CMF_LTT_MThreeEvents,
    CMF_LTT_CyviRelEventID
}

internal enum CMF_SearchEngine
{
    /// <summary>
    /// Implicit values are 0, 1 and 2. CMF_SearchEngineOptions.Engine stores one of them as a
    /// 4-byte int at +0.
    /// </summary>
    CMF_SE_MFileDBIndexer,
    CMF_SE_Idol,
    CMF_SE_ExtremeSearch5
}

internal enum CMF_AccessControlEntrySubjectType
{
    /// <summary>
    /// Implicit values are 0, 1 and 2. This is the 4-byte SubjectType at +0 of
    /// CMF_AccessControlSubject.
    /// </summary>
    CMF_ACESJ_Everyone,
    CMF_ACESJ_User,
    CMF_ACESJ_UserGroup
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CMF_String
{
    /// <summary>
    /// Copying this struct copies only the address in the slot, not the text, so both copies then
    /// refer to the same owned string.
    /// </summary>
    [FieldOffset(0)] public int Value;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_StringArray
{
    /// <summary>
    /// Count is unsigned, so a corrupt value can't go negative. It can still be very large, so
    /// loops should bound indexes by it rather than trust Items alone.
    /// </summary>
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_IntegerArray
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_Int64Array
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_ExternalRepositoryID
{
    /// <summary>
    /// Two 4-byte slots fill the 8 bytes, so this record nests with no spare bytes inside
    /// CMF_ItemID and CMF_Folder.
    /// </summary>
    [FieldOffset(0)] public int RepositoryConnectionId;
    [FieldOffset(4)] public int RepositoryItemId;
}

/// <summary>
/// The integer ID comes first: Module1's ItemID reader takes it from offset 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CMF_ItemID
{
    [FieldOffset(0)] public int ID;
    /// <summary>
    /// RepositoryID takes bytes 4 to 11, which makes CMF_ItemID exactly 12 bytes.
    /// </summary>
    [FieldOffset(4)] public CMF_ExternalRepositoryID RepositoryID;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct CMF_ObjID
{
    /// <summary>
    /// ItemID takes bytes 0 to 11, so ObjID.ItemID.ID is also at offset 0 of the whole ObjID. Type
    /// follows at 12.
    /// </summary>
    [FieldOffset(0)] public CMF_ItemID ItemID;
    [FieldOffset(12)] public int Type;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_ObjIDArray
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct CMF_ObjVerVersion
{
    /// <summary>
    /// Version is at 0 and RepositoryObjectVersionId at 4, which puts the 8-byte SortKey at 8.
    /// VersionSpecifier is at 16, and bytes 20 to 23 are not declared.
    /// </summary>
    [FieldOffset(0)] public int Version;
    [FieldOffset(4)] public int RepositoryObjectVersionId;
    [FieldOffset(8)] public long SortKey;
    [FieldOffset(16)] public int VersionSpecifier;
}

[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct CMF_ObjVer
{
    [FieldOffset(0)] public CMF_ObjID ObjID;
    /// <summary>
    /// ObjID takes bytes 0 to 15, so Version.SortKey lands at absolute offset 16 + 8 = 24 and
    /// VersionSpecifier at 32.
    /// </summary>
    [FieldOffset(16)] public CMF_ObjVerVersion Version;
}

/// <summary>
/// An optional object version: a slot with the address of a CMF_ObjVer the holder owns, or 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CMF_ObjVerPtr
{
    /// <summary>
    /// Check for 0 before dereferencing. A nonzero value must point at a full 40-byte CMF_ObjVer.
    /// </summary>
    [FieldOffset(0)] public int Value;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_ExtArray_ObjVer
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CMF_FileID
{
    [FieldOffset(0)] public int FileIdType;
    [FieldOffset(4)] public int File;
    [FieldOffset(8)] public int RepositoryFileId;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_FileIDArray
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct CMF_FileVer
{
    /// <summary>
    /// FileID takes bytes 0 to 11, and the three ints follow at 12, 16 and 20. That leaves the
    /// 8-byte VersionSortKey at 24, for exactly 32 bytes in all.
    /// </summary>
    [FieldOffset(0)] public CMF_FileID FileID;
    [FieldOffset(12)] public int FileVerType;
    [FieldOffset(16)] public int FileVersion;
    [FieldOffset(20)] public int RepositoryFileVersionId;
    [FieldOffset(24)] public long VersionSortKey;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CMF_ObjFileVer
{
    [FieldOffset(0)] public CMF_ObjID ObjId;
    /// <summary>
    /// FileVer starts after the 16-byte ObjID, so FileVer.FileVersion is at absolute offset 16 + 16
    /// = 32.
    /// </summary>
    [FieldOffset(16)] public CMF_FileVer FileVer;
}

[StructLayout(LayoutKind.Explicit, Size = 136)]
internal struct CMF_File
{
    /// <summary>
    /// FileVer takes bytes 0 to 31. Title and Extension are text slots at 32 and 36, LogicalSize is
    /// at 40 and LastModifiedUtc at 48. Because Size is 136, file i in an array is at the array
    /// start plus 136 × i.
    /// </summary>
    [FieldOffset(0)] public CMF_FileVer FileVer;
    [FieldOffset(32)] public int Title;
    [FieldOffset(36)] public int Extension;
    [FieldOffset(40)] public long LogicalSize;
    [FieldOffset(48)] public long LastModifiedUtc;
}

/// <summary>
/// A typed value: the data type, then the value by type (text at +16, lookups at +20 with their
/// count at +24).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 104)]
internal struct CMF_TypedValue
{
    [FieldOffset(0)] public int DataType;
    /// <summary>
    /// Text at +16 and Lookups at +20 are separate slots, not an overlay. DataType decides which of
    /// them a reader should use.
    /// </summary>
    [FieldOffset(16)] public int Text;
    [FieldOffset(20)] public int Lookups;
    [FieldOffset(24)] public uint LookupCount;
}

[StructLayout(LayoutKind.Explicit, Size = 112)]
internal struct CMF_PropertyValue
{
    [FieldOffset(0)] public int PropertyDef;
    /// <summary>
    /// Value starts at 8, so the typed value's DataType is at absolute 8, Text at 24, Lookups at 28
    /// and LookupCount at 32. The total is 8 + 104 = 112 bytes.
    /// </summary>
    [FieldOffset(8)] public CMF_TypedValue Value;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal unsafe struct CMF_PropertyValueArray
{
    /// <summary>
    /// ValuesSlot holds the address of ValueCount consecutive CMF_PropertyValue records.
    /// </summary>
    [FieldOffset(0)] public int ValuesSlot;
    [FieldOffset(4)] public uint ValueCount;

    /// <summary>
    /// The getter reinterprets the int slot as a typed pointer, so indexing steps 112 bytes per
    /// element: Values[2] is at ValuesSlot + 224. The getter does no bounds check, so indexes must
    /// stay below ValueCount. The setter stores an address back into the slot.
    /// </summary>
    public CMF_PropertyValue* Values
    {
        get { return (CMF_PropertyValue*)ValuesSlot; }
        set { ValuesSlot = (int)value; }
    }
}

[StructLayout(LayoutKind.Explicit, Size = 136)]
internal struct CMF_PropertyValueSuggestion
{
    /// <summary>
    /// The embedded property value takes bytes 0 to 111 of the 136.
    /// </summary>
    [FieldOffset(0)] public CMF_PropertyValue PropertyValue;
}

[StructLayout(LayoutKind.Explicit, Size = 112)]
internal struct CMF_NamedValue
{
    [FieldOffset(0)] public int Name;
    /// <summary>
    /// The value uses the same +8 offset as in CMF_PropertyValue, so the typed-value fields sit at
    /// the same absolute offsets in both records.
    /// </summary>
    [FieldOffset(8)] public CMF_TypedValue Value;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_NamedValueArray
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_AccessControlSubject
{
    [FieldOffset(0)] public CMF_AccessControlEntrySubjectType SubjectType;
    /// <summary>
    /// SubjectType is a 4-byte enum, so SubjectData starts at 4.
    /// </summary>
    [FieldOffset(4)] public int SubjectData;
}

[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CMF_AccessControlEntry
{
    [FieldOffset(0)] public CMF_AccessControlSubject Subject;
    /// <summary>
    /// Subject takes bytes 0 to 7, and Permissions is a 2-byte value at 8. Size 12 sets the stride
    /// of the entry array in CMF_ACL.
    /// </summary>
    [FieldOffset(8)] public short Permissions;
}

/// <summary>
/// An access control list: its CMF_AccessControlEntry items and their count.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_ACL
{
    /// <summary>
    /// Entries is the address of EntryCount entries, 12 bytes each. For example, entry 2 is at
    /// Entries + 24.
    /// </summary>
    [FieldOffset(0)] public int Entries;
    [FieldOffset(4)] public uint EntryCount;
}

[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct CMF_RepositoryACLSubject
{
    [FieldOffset(0)] public int RepositorySubjectType;
    [FieldOffset(4)] public int RepositoryDisplayName;
    [FieldOffset(8)] public int RepositoryName;
    [FieldOffset(12)] public int RepositorySubjectId;
    [FieldOffset(16)] public int RepositorySubjectName;
    [FieldOffset(20)] public int InternalSubjectType;
    [FieldOffset(24)] public int InternalSubjectId;
}

/// <summary>
/// A repository group: its subject, then its members (CMF_RepositoryACLSubject items).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 36)]
internal struct CMF_RepositoryUserGroup
{
    [FieldOffset(0)] public CMF_RepositoryACLSubject Group;
    /// <summary>
    /// Members is the address of MemberCount subjects of 28 bytes each, so member 3 is at Members +
    /// 84.
    /// </summary>
    [FieldOffset(28)] public int Members;
    [FieldOffset(32)] public uint MemberCount;
}

[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct CMF_ObjectTypeBasic
{
    [FieldOffset(0)] public int ID;
    [FieldOffset(4)] public int Name;
    [FieldOffset(8)] public uint ObjectTypeFlags;
    [FieldOffset(12)] public int ValueListName;
    [FieldOffset(16)] public int RealObjectType;
    [FieldOffset(20)] public int Hierarchical;
    [FieldOffset(24)] public int HasOwner;
    [FieldOffset(28)] public int Owner;
    [FieldOffset(32)] public int OwnerPropertyDef;
    [FieldOffset(36)] public int DefaultPropertyDef;
    /// <summary>
    /// The two lists are 8 bytes each, at 40 to 47 and 48 to 55.
    /// </summary>
    [FieldOffset(40)] public CMF_ACL AccessControlList;
    [FieldOffset(48)] public CMF_ACL AccessControlListForNewObjects;
    /// <summary>
    /// The GUID is 4 + 2 + 2 + 8 = 16 bytes, from 56 to 71, which fills the declared 72 exactly.
    /// </summary>
    [FieldOffset(56)] public _GUID GUID;
}

[StructLayout(LayoutKind.Explicit, Size = 52)]
internal struct CMF_PropertyDef
{
    [FieldOffset(0)] public int ID;
    [FieldOffset(4)] public int Name;
    [FieldOffset(8)] public int Datatype;
    [FieldOffset(12)] public int IsBasedOnValueList;
    [FieldOffset(16)] public int ValueList;
    [FieldOffset(20)] public int AllowForAllObjectTypes;
    [FieldOffset(24)] public int AllowedObjectType;
    [FieldOffset(28)] public int AutomaticPropertyValueType;
    [FieldOffset(32)] public int IsPredefinedPropertyDef;
    [FieldOffset(36)] public int IsOwnerPropertyDef;
    [FieldOffset(40)] public int IsDefaultPropertyDef;
    /// <summary>
    /// The list takes the last 8 bytes, 44 to 51, of the 52.
    /// </summary>
    [FieldOffset(44)] public CMF_ACL Acl;
}

/// <summary>
/// ExtIDStatus (+20) and ExtId (+24) are read by offset in Module1.EntryPoints.cs.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 52)]
internal struct CMF_ItemInfo
{
    [FieldOffset(0)] public CMF_ObjID ObjID;
    [FieldOffset(16)] public int Name;
    [FieldOffset(20)] public int ExtIDStatus;
    [FieldOffset(24)] public int ExtId;
    /// <summary>
    /// The GUID takes bytes 28 to 43, leaving Flags at 44 and IconID at 48.
    /// </summary>
    [FieldOffset(28)] public _GUID GUID;
    [FieldOffset(44)] public uint Flags;
    [FieldOffset(48)] public int IconID;
}

[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct CMF_Lookup
{
    [FieldOffset(0)] public CMF_ItemInfo ItemInfo;
    /// <summary>
    /// ItemInfo ends at 52, and Version begins at 56, so bytes 52 to 55 are not declared.
    /// Version.SortKey is then at absolute 56 + 8 = 64.
    /// </summary>
    [FieldOffset(56)] public CMF_ObjVerVersion Version;
}

[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct CMF_ObjectLevelInfo
{
    [FieldOffset(0)] public CMF_ObjID ObjID;
    [FieldOffset(16)] public uint ItemFlags;
    /// <summary>
    /// OriginalObjID takes bytes 20 to 35 of the 40.
    /// </summary>
    [FieldOffset(20)] public CMF_ObjID OriginalObjID;
}

/// <summary>
/// An object version: its ObjVer, title, ObjectVersionFlags and CMF_File items.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 232)]
internal struct CMF_ObjectVersion
{
    [FieldOffset(0)] public CMF_ObjVer ObjVer;
    [FieldOffset(40)] public int Title;
    [FieldOffset(44)] public uint ObjectVersionFlags;
    [FieldOffset(48)] public int Files;
    /// <summary>
    /// FileCount counts the CMF_File items at Files. Each is 136 bytes, so file 1 is at Files +
    /// 136.
    /// </summary>
    [FieldOffset(52)] public uint FileCount;
}

[StructLayout(LayoutKind.Explicit, Size = 272)]
internal struct CMF_ObjectVersionEx
{
    [FieldOffset(0)] public CMF_ObjectVersion ObjectVersion;
    /// <summary>
    /// ObjectVersion fills bytes 0 to 231, and the object-level info fills 232 to 271, which is
    /// exactly 272.
    /// </summary>
    [FieldOffset(232)] public CMF_ObjectLevelInfo ObjectLevelInfo;
}

[StructLayout(LayoutKind.Explicit, Size = 296)]
internal struct CMF_ObjectVersionExWP
{
    [FieldOffset(0)] public CMF_ObjectVersionEx ObjectVersionEx;
    /// <summary>
    /// The property values take 272 to 279 and the list takes 280 to 287, inside the declared 296.
    /// </summary>
    [FieldOffset(272)] public CMF_PropertyValueArray PropertyValues;
    [FieldOffset(280)] public CMF_ACL Acl;
}

/// <summary>
/// A slot with the address of a CMF_ObjectVersionEx the holder owns, or 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_ObjectVersionExPtr
{
    /// <summary>
    /// The address takes only the first 4 of the 8 declared bytes. The holder is a slot, not an
    /// embedded record, so it must be checked for 0.
    /// </summary>
    [FieldOffset(0)] public int Value;
}

[StructLayout(LayoutKind.Explicit, Size = 448)]
internal struct CMF_ObjectVersionInfo
{
    [FieldOffset(0)] public CMF_ObjectVersionExWP ObjectData;
}

[StructLayout(LayoutKind.Explicit, Size = 296)]
internal struct CMF_SearchResultsItem
{
    [FieldOffset(0)] public CMF_ObjectVersionEx ObjectVersionEx;
    /// <summary>
    /// Score follows right after the 272-byte ObjectVersionEx.
    /// </summary>
    [FieldOffset(272)] public int Score;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_LogicalTimestampInteger
{
    [FieldOffset(0)] public CMF_Int64Array Value;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct CMF_LogicalTimestampString
{
    [FieldOffset(0)] public int Timestamp;
    [FieldOffset(8)] public long CreatedAtUtc;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct CMF_LogicalTimestampEventId
{
    /// <summary>
    /// Integer takes 0 to 7 and String takes 8 to 23, so the size is 24.
    /// </summary>
    [FieldOffset(0)] public CMF_LogicalTimestampInteger Integer;
    [FieldOffset(8)] public CMF_LogicalTimestampString String;
}

/// <summary>
/// A tagged union: the type at +0 names which payload at +8 is set.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct CMF_LogicalTimestamp
{
    [FieldOffset(0)] public CMF_LogicalTimestampType Type;
    /// <summary>
    /// The three payloads overlay at offset 8. For example, Integer.Value.Items, String.Timestamp
    /// and EventId.Integer.Value.Items are the same 4 bytes. Writing one payload overwrites the
    /// others, so read only the one Type names. The size is 8 + 24 for the largest payload,
    /// EventId.
    /// </summary>
    [FieldOffset(8)] public CMF_LogicalTimestampInteger Integer;
    [FieldOffset(8)] public CMF_LogicalTimestampString String;
    [FieldOffset(8)] public CMF_LogicalTimestampEventId EventId;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CMF_ObjectIndexMetadata
{
    [FieldOffset(0)] public long LastModifiedForIndexing;
    /// <summary>
    /// VersionForIX takes 8 to 39 of the 48 bytes.
    /// </summary>
    [FieldOffset(8)] public CMF_LogicalTimestamp VersionForIX;
}

[StructLayout(LayoutKind.Explicit, Size = 496)]
internal struct CMF_ObjectDataForIX
{
    [FieldOffset(0)] public CMF_ObjID PrimaryId;
    /// <summary>
    /// Destroyed is read as one byte at 16. ObjectData starts at 24.
    /// </summary>
    [FieldOffset(16)] public bool Destroyed;
    [FieldOffset(24)] public CMF_ObjectVersionExWP ObjectData;
    /// <summary>
    /// This property value takes 320 to 431. The two lists follow at 432 and 440, and IndexMetadata
    /// takes 448 to 495, filling all 496 bytes.
    /// </summary>
    [FieldOffset(320)] public CMF_PropertyValue VersionCommentHistory;
    [FieldOffset(432)] public CMF_FileIDArray UpdatedFiles;
    [FieldOffset(440)] public CMF_ObjIDArray ObjIdAliases;
    [FieldOffset(448)] public CMF_ObjectIndexMetadata IndexMetadata;
}

[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct CMF_ObjVerInfoForMIX
{
    [FieldOffset(0)] public CMF_ObjVer ObjVer;
    [FieldOffset(40)] public CMF_ObjID OriginalObjID;
    /// <summary>
    /// Acl follows the 40-byte ObjVer and 16-byte OriginalObjID at 56. ExtIdStatus, ExtId and the
    /// file list then follow at 64, 68 and 72.
    /// </summary>
    [FieldOffset(56)] public CMF_ACL Acl;
    [FieldOffset(64)] public int ExtIdStatus;
    [FieldOffset(68)] public int ExtId;
    [FieldOffset(72)] public int Files;
    [FieldOffset(76)] public uint FileCount;
}

[StructLayout(LayoutKind.Explicit, Size = 208)]
internal struct CMF_ObjVerDataForMIX
{
    [FieldOffset(0)] public CMF_ObjVerInfoForMIX ObjVerInfoForMIX;
    /// <summary>
    /// This is an address holder at 80 to 87, not an embedded record, so ObjectData.Value may be 0.
    /// PropertyValues follows at 88.
    /// </summary>
    [FieldOffset(80)] public CMF_ObjectVersionExPtr ObjectData;
    [FieldOffset(88)] public CMF_PropertyValueArray PropertyValues;
    [FieldOffset(96)] public CMF_PropertyValue VersionCommentHistory;
}

[StructLayout(LayoutKind.Explicit, Size = 144)]
internal struct CMF_ObjIDInfoForMIX
{
    [FieldOffset(0)] public CMF_ObjID ObjID;
    [FieldOffset(16)] public bool Destroyed;
    [FieldOffset(24)] public CMF_ObjVerVersion LatestCheckedInVersion;
    /// <summary>
    /// The 32-byte timestamp union takes 48 to 79. ObjectFlags is at 80, and
    /// LastModifiedForIndexing is 8-aligned at 88.
    /// </summary>
    [FieldOffset(48)] public CMF_LogicalTimestamp VersionForMIX;
    [FieldOffset(80)] public uint ObjectFlags;
    [FieldOffset(88)] public long LastModifiedForIndexing;
}

[StructLayout(LayoutKind.Explicit, Size = 128)]
internal struct CMF_FileInfoForFIX
{
    [FieldOffset(0)] public CMF_ObjFileVer ObjFileVer;
    /// <summary>
    /// The timestamp follows the 48-byte ObjFileVer and takes 48 to 79. Destroyed is a single byte
    /// at 80.
    /// </summary>
    [FieldOffset(48)] public CMF_LogicalTimestamp VersionForFIX;
    [FieldOffset(80)] public bool Destroyed;
}

[StructLayout(LayoutKind.Explicit, Size = 544)]
internal struct CMF_ExtObjectInfo
{
    [FieldOffset(0)] public bool ObjectVisible;
    [FieldOffset(8)] public CMF_ObjectLevelInfo ObjectLevelInfo;
    [FieldOffset(48)] public bool LatestVisible;
    /// <summary>
    /// The embedded 448-byte version info takes 56 to 503, and OriginalObjVer takes 504 to 543.
    /// </summary>
    [FieldOffset(56)] public CMF_ObjectVersionInfo LatestObjectVersionInfo;
    [FieldOffset(504)] public CMF_ObjVer OriginalObjVer;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct ExtArray_ExtObjectInfo
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CMF_VersionVisibilityCheckResult
{
    [FieldOffset(0)] public CMF_ObjVer ObjVer;
    [FieldOffset(40)] public bool VersionVisible;
    /// <summary>
    /// This holds the address of a CMF_ObjVer or 0. A nonzero value should be checked against 0
    /// before reading the 40 bytes it points to.
    /// </summary>
    [FieldOffset(44)] public CMF_ObjVerPtr LatestVisibleVersion;
}

[StructLayout(LayoutKind.Explicit, Size = 144)]
internal struct CMF_Folder
{
    [FieldOffset(0)] public CMF_ExternalRepositoryID ID;
    /// <summary>
    /// Only ID and Name are declared, while Size 144 keeps the full stride for folder arrays.
    /// </summary>
    [FieldOffset(8)] public int Name;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_FolderArray
{
    [FieldOffset(0)] public int Items;
    [FieldOffset(4)] public uint Count;
}

[StructLayout(LayoutKind.Explicit, Size = 240)]
internal struct CMF_FolderData
{
    [FieldOffset(0)] public CMF_Folder Folder;
}

[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct CMF_ExternalView
{
    [FieldOffset(0)] public CMF_ExternalRepositoryID ID;
    [FieldOffset(8)] public int Name;
}

[StructLayout(LayoutKind.Explicit, Size = 52)]
internal struct CMF_PluginInfo
{
    [FieldOffset(0)] public int Name;
    [FieldOffset(4)] public int Path;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct CMF_ExtensionAuthenticationTarget
{
    [FieldOffset(0)] public int ConfigurationName;
}

[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CMF_ExtensionAuthenticationResponse
{
    [FieldOffset(0)] public int ConfigurationName;
    /// <summary>
    /// The named-value list takes bytes 4 to 11, filling the 12.
    /// </summary>
    [FieldOffset(4)] public CMF_NamedValueArray Output;
}

[StructLayout(LayoutKind.Explicit, Size = 6)]
internal struct CMF_ClientCapabilities
{
    /// <summary>
    /// Each flag is one byte at consecutive offsets 0 to 5, so the record is six bytes with no
    /// padding.
    /// </summary>
    [FieldOffset(0)] public bool PropertyDefSearchabilitySupported;
    [FieldOffset(1)] public bool UnmanagedObjectsSupported;
    [FieldOffset(2)] public bool ExtensionAuthenticationDataPushSupported;
    [FieldOffset(3)] public bool CustomApiDataPushSupported;
    [FieldOffset(4)] public bool UnknownFileSizeSupported;
    [FieldOffset(5)] public bool TypedMetadataSuggestionsSupported;
}

[StructLayout(LayoutKind.Explicit, Size = 104)]
internal unsafe struct CMF_ExtensionCallInformation
{
    [FieldOffset(0)] public int UserID;
    [FieldOffset(4)] public int SpecialUserType;
    [FieldOffset(8)] public bool HasSession;
    /// <summary>
    /// The fixed buffer takes bytes 9 to 72, and CallerActivityId starts at 76.
    /// </summary>
    [FieldOffset(9)] public fixed byte SessionID[64];
    [FieldOffset(76)] public _GUID CallerActivityId;
    /// <summary>
    /// These three flags are single bytes at 92, 93 and 94. ClientCapabilities begins at 96 and
    /// ends at 101, inside the 104.
    /// </summary>
    [FieldOffset(92)] public bool UserCanSeeAllObjects;
    [FieldOffset(93)] public bool UserCanEditAndDeleteAllObjects;
    [FieldOffset(94)] public bool UserCanSeeDeletedObjects;
    [FieldOffset(96)] public CMF_ClientCapabilities ClientCapabilities;
}

[StructLayout(LayoutKind.Explicit, Size = 108)]
internal struct CMF_Class
{
    [FieldOffset(0)] public int ID;
    [FieldOffset(4)] public int Name;
    /// <summary>
    /// Bytes 8 to 91 are not declared, and ForceWorkflow is the last byte read, at 104.
    /// </summary>
    [FieldOffset(92)] public int DefaultWorkflow;
    [FieldOffset(96)] public int ObjectType;
    [FieldOffset(100)] public int NamePropertyDef;
    [FieldOffset(104)] public bool ForceWorkflow;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_IndexInfo
{
    [FieldOffset(0)] public int ExternalRepository;
    [FieldOffset(4)] public int IndexedDataType;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CMF_IndexerPartitioningRule
{
    [FieldOffset(0)] public int PartitioningMode;
    [FieldOffset(4)] public int PartitionCount;
}

[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CMF_IndexerPartition
{
    [FieldOffset(0)] public CMF_IndexerPartitioningRule PartitioningRule;
    /// <summary>
    /// PartitionId follows the 8-byte rule at offset 8.
    /// </summary>
    [FieldOffset(8)] public uint PartitionId;
}

/// <summary>
/// Partition is the address of a CMF_IndexerPartition the request owns, or 0 for none.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CMF_IndexingRequest
{
    [FieldOffset(0)] public uint ControlFlags;
    [FieldOffset(4)] public int ExternalRepositoryConnectionId;
    [FieldOffset(8)] public int AuxiliaryIndexerId;
    /// <summary>
    /// A nonzero value must point at a 12-byte CMF_IndexerPartition. The timestamp union starts at
    /// 16 and ends at 47.
    /// </summary>
    [FieldOffset(12)] public int Partition;
    [FieldOffset(16)] public CMF_LogicalTimestamp LastVersion;
}

[StructLayout(LayoutKind.Explicit, Size = 64)]
internal struct CMF_IdolOptions
{
    [FieldOffset(0)] public int Reserved;
}

/// <summary>
/// A tagged union: the engine at +0; the Idol options at +8 go with CMF_SE_ExtremeSearch5.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct CMF_SearchEngineOptions
{
    [FieldOffset(0)] public CMF_SearchEngine Engine;
    /// <summary>
    /// Engine is a 4-byte enum at 0. The 64-byte Idol block takes bytes 8 to 71, making 72.
    /// </summary>
    [FieldOffset(8)] public CMF_IdolOptions Idol;
}

[StructLayout(LayoutKind.Explicit, Size = 104)]
internal struct CMF_RepositoryIndexerOptions
{
    [FieldOffset(0)] public CMF_IndexInfo IndexInfo;
    [FieldOffset(8)] public bool IndexAccessControlLists;
    [FieldOffset(12)] public CMF_IndexerPartitioningRule PartitioningRule;
    /// <summary>
    /// The 72-byte options take 24 to 95, and RelevantObjectTypes takes the last 8 bytes, 96 to
    /// 103.
    /// </summary>
    [FieldOffset(24)] public CMF_SearchEngineOptions SearchEngineOptions;
    [FieldOffset(96)] public CMF_IntegerArray RelevantObjectTypes;
}

[StructLayout(LayoutKind.Explicit, Size = 68)]
internal struct CMF_AuxObjectIndexerSettings
{
    [FieldOffset(0)] public int IndexerId;
    [FieldOffset(4)] public bool IndexDocumentVault;
    [FieldOffset(8)] public CMF_FolderArray ExternalRepositoryPaths;
    [FieldOffset(16)] public CMF_FolderArray ExternalRepositoryPathsToExclude;
    [FieldOffset(24)] public CMF_IntegerArray ObjectTypeFilter;
    /// <summary>
    /// These nine flags are one byte each, from 32 to 40. The string lists then start at 44 and 52.
    /// </summary>
    [FieldOffset(32)] public bool IndexObjectsWithNoFiles;
    [FieldOffset(33)] public bool IndexUnmanagedObjects;
    [FieldOffset(34)] public bool IndexManagedObjects;
    [FieldOffset(35)] public bool ReindexAfterObjectsChanged;
    [FieldOffset(36)] public bool ReindexAfterObjectDestroyed;
    [FieldOffset(37)] public bool IndexCheckedOutObjects;
    [FieldOffset(38)] public bool IndexAllVersions;
    [FieldOffset(39)] public bool ReindexFileChangesOnly;
    [FieldOffset(40)] public bool IndexFolderObjects;
    [FieldOffset(44)] public CMF_StringArray RequiredFileExtensions;
    [FieldOffset(52)] public CMF_StringArray IgnoredFileExtensions;
    /// <summary>
    /// The two intervals are unsigned 4-byte counts at 60 and 64, which close out the 68 bytes.
    /// </summary>
    [FieldOffset(60)] public uint QuickReindexIntervalInHours;
    [FieldOffset(64)] public uint FullReindexIntervalInHours;
}

[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct CMF_AutomaticMetadataRequest
{
    [FieldOffset(0)] public int UploadSessionIds;
    [FieldOffset(4)] public uint UploadSessionIdCount;
    [FieldOffset(8)] public int ObjectType;
    /// <summary>
    /// ObjVer takes 16 to 55. PropertyValues follows at 56, the services slot and its count at 64
    /// and 68, and CustomData at 72.
    /// </summary>
    [FieldOffset(16)] public CMF_ObjVer ObjVer;
    [FieldOffset(56)] public CMF_PropertyValueArray PropertyValues;
    [FieldOffset(64)] public int IntelligenceServices;
    [FieldOffset(68)] public uint IntelligenceServicesCount;
    [FieldOffset(72)] public int CustomData;
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CMF_ServiceHostInitializationContext
{
    /// <summary>
    /// The flag is one byte at 0 of a 4-byte record.
    /// </summary>
    [FieldOffset(0)] public bool IntelligentMetadataLayerLicenseValid;
}
