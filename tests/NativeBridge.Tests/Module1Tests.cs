/*
 * Checks Module1's conversions between managed types and their native CMF_ structs, along with its
 * handle, critical-section, HRESULT and exception-storage helpers. Each test allocates native
 * memory through New or NativeHeap, fills it by pointer, runs a Module1 call and reads the result
 * back; most convert in both directions, so a round trip has to return the starting value. Native
 * structs hold pointers in 32-bit int fields, which is why strings, arrays and entries are cast to
 * int when stored and cast back to typed pointers when read. The tests release no NativeHeap
 * memory except in the deleting-destructor case, which relies on the heap handing the freed block
 * out again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using Xunit;

namespace NativeBridge.Tests
{
    /// <summary>
    /// The rules the server's calls rest on, through Module1, with native memory from the bridge's
    /// low-2 GB heap.
    /// </summary>
    public unsafe class Module1Tests
    {
        /// <summary>
        /// Allocates room for one unmanaged T on NativeHeap and returns it as a typed pointer;
        /// sizeof(T) needs the unsafe context that the class declares.
        /// </summary>
        private static T* New<T>() where T : unmanaged
        {
            return (T*)NativeHeap.Allocate((uint)sizeof(T));
        }

        [Fact]
        public void FlagConvertersRoundTrip()
        {
            // One native word is reused for every flag conversion below.
            uint* word = New<uint>();
            var capabilities = new ObjectCapabilityFlags();
            // Every value below 0x4000 has to come back unchanged, so each of the 14 low bits maps
            // to its own ObjectCapabilityFlags member and back again.
            for (uint value = 0; value < 0x4000; value++)
            {
                *word = value;
                Module1.ConvertFromNative(word, capabilities);
                Module1.ConvertToNative(capabilities, word);
                Assert.Equal(value, *word);
            }
            var item = new ItemFlags();
            var version = new ObjectVersionFlags();
            for (uint value = 0; value < 0x200; value++)
            {
                *word = value;
                Module1.ConvertFromNative(word, item);
                Module1.ConvertToNative(item, word);
                // ItemFlags keeps every bit below 0x200 except 0x20 (32): for value 0x21 the word
                // comes back as 0x01.
                Assert.Equal(value & ~32u, *word);
                *word = value & 7;
                // ObjectVersionFlags is fed only the three low bits, value & 7, and returns them
                // intact.
                Module1.ConvertFromNative(word, version);
                Module1.ConvertToNative(version, word);
                Assert.Equal(value & 7, *word);
            }
            var type = new ObjectTypeFlags();
            *word = 0x21;
            // The word 0x21 sets bits 0 and 5; the assert fixes which two flags those bits read as
            // and checks that the other two stay false.
            Module1.ConvertFromNative(word, type);
            Assert.True(type.CanHaveFiles && type.IsTranslatable && !type.AllowAdding && !type.DisallowAsGroupingLevel);
            var folder = new FolderDataRequestFlags { FolderInfoRequested = true };
            var indexing = new IndexingRequestFlags { AcceptModifications = true };
            *word = 2;
            // Both flag sets start with a member set to true, and the word 2 clears it, so
            // ConvertFromNative assigns every flag rather than only setting the bits that are
            // present.
            Module1.ConvertFromNative(word, folder);
            Module1.ConvertFromNative(word, indexing);
            Assert.True(!folder.FolderInfoRequested && folder.LocationRequested);
            Assert.True(!indexing.AcceptModifications && indexing.AcceptDestructions);
            var client = new ClientCapabilities { UnmanagedObjectsSupported = true, TypedMetadataSuggestionsSupported = true };
            var nativeClient = New<CMF_ClientCapabilities>();
            // Client capabilities go out to the native struct and come back; the flag that was
            // never set stays false.
            Module1.ConvertToNative(client, nativeClient);
            var clientBack = new ClientCapabilities();
            Module1.ConvertFromNative(nativeClient, clientBack);
            Assert.True(clientBack.UnmanagedObjectsSupported && clientBack.TypedMetadataSuggestionsSupported && !clientBack.UnknownFileSizeSupported);
        }

        [Fact]
        public void CallInformationAndObjectTypeRebuildTheGuid()
        {
            var guid = new Guid("01234567-89ab-cdef-0123-456789abcdef");
            var call = New<CMF_ExtensionCallInformation>();
            call->UserID = 7;
            call->HasSession = true;
            // Only the byte at index 63 of the session-id buffer is written, so the assert shows
            // that the buffer is copied through and not just its first bytes.
            call->SessionID[63] = 9;
            *(Guid*)&call->CallerActivityId = guid;
            call->UserCanSeeDeletedObjects = true;
            call->ClientCapabilities.UnknownFileSizeSupported = true;
            // The conversion rebuilds the GUID from the native field's bytes and carries the
            // nested client capabilities across; the flag that was never set stays false.
            CallInformation info = Module1.ConvertFromNative(call);
            Assert.Equal(guid, info.CallerActivityId);
            Assert.Equal(7, info.UserID);
            Assert.Equal(9, info.SessionID[63]);
            Assert.True(info.HasSession && info.UserCanSeeDeletedObjects && !info.UserCanSeeAllObjects && info.ClientCapabilities.UnknownFileSizeSupported);

            var type = New<CMF_ObjectTypeBasic>();
            *(Guid*)&type->GUID = guid;
            // Native strings are addresses stored in int fields, so the allocated string's pointer
            // is cast to int.
            type->Name = (int)NativeHeap.AllocateString("Document");
            var entry = New<CMF_AccessControlEntry>();
            entry->Subject.SubjectType = CMF_AccessControlEntrySubjectType.CMF_ACESJ_UserGroup;
            entry->Subject.SubjectData = 5;
            entry->Permissions = 3;
            // The ACL for new objects points at a single entry: Entries holds its address and
            // EntryCount is 1.
            type->AccessControlListForNewObjects.Entries = (int)entry;
            type->AccessControlListForNewObjects.EntryCount = 1;
            ObjectTypeBasic basic = Module1.ConvertFromNative(type);
            Assert.Equal(guid, basic.Guid);
            Assert.Equal("Document", basic.Name);
            // The type's own ACL was never filled, and it converts to an empty list.
            Assert.Empty(basic.AccessControlList);
            AccessControlEntry ace = Assert.Single(basic.AccessControlListForNewObjects);
            // The native subject type and data map to the managed enum and its Group field, while
            // the permissions pass through as a plain number.
            Assert.Equal(AccessControlEntrySubjectType.UserGroup, ace.Subject.Type);
            Assert.Equal(5, ace.Subject.Data.Group);
            Assert.Equal(3, ace.Permissions);
        }

        [Fact]
        public void LogicalTimestampUnionRoundTripsAndRefusesUnknownTypes()
        {
            var created = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Each tuple pairs a managed timestamp type with its native tag and records whether
            // the integer part and the string part survive the round trip.
            var cases = new[]
            {
                (LogicalTimestampType.Undefined, CMF_LogicalTimestampType.CMF_LTT_None, false, false),
                (LogicalTimestampType.BinaryTime, CMF_LogicalTimestampType.CMF_LTT_BinaryTime, false, false),
                (LogicalTimestampType.SerialNumber, CMF_LogicalTimestampType.CMF_LTT_SerialNumber, true, false),
                (LogicalTimestampType.IncrementalLogicalTimestampTag, CMF_LogicalTimestampType.CMF_LTT_MThreeEvents, false, true),
                (LogicalTimestampType.CyviRelEventId, CMF_LogicalTimestampType.CMF_LTT_CyviRelEventID, true, true),
            };
            foreach (var (type, tag, hasInteger, hasString) in cases)
            {
                var source = new LogicalTimestamp { TimestampType = type };
                // Both parts are filled on every source, so the round trip shows which parts each
                // type keeps.
                source.Value.Integer.Values.Add(42);
                source.Value.String = new LogicalTimestampString { Timestamp = "position", CreatedAtUtc = created };
                var native = New<CMF_LogicalTimestamp>();
                Module1.ConvertToNative(source, native);
                Assert.Equal(tag, native->Type);
                var back = new LogicalTimestamp();
                Module1.ConvertFromNative(native, back);
                Assert.Equal(type, back.TimestampType);
                // Types that carry neither part come back with no Value object at all.
                if (!hasInteger && !hasString)
                {
                    Assert.Null(back.Value);
                    continue;
                }
                // For a type that keeps only one part, the other part comes back empty: no
                // integers, a null timestamp string and a default time.
                Assert.Equal(hasInteger ? new long[] { 42 } : new long[0], back.Value.Integer.Values);
                Assert.Equal(hasString ? "position" : null, back.Value.String.Timestamp);
                Assert.Equal(hasString ? created : default(DateTime), back.Value.String.CreatedAtUtc);
            }
            var target = New<CMF_LogicalTimestamp>();
            // The unknown type 99 is refused in both directions with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Module1.ConvertToNative(new LogicalTimestamp { TimestampType = (LogicalTimestampType)99 }, target));
            // The native tag is written directly, because ConvertToNative refuses to produce it.
            target->Type = (CMF_LogicalTimestampType)99;
            Assert.Throws<NotSupportedException>(() => Module1.ConvertFromNative(target, new LogicalTimestamp()));
        }

        [Fact]
        public void CriticalSectionAndThrowHResultMapHResults()
        {
            var section = New<ATL.CComSafeDeleteCriticalSection>();
            // A successful initialization returns 0 and marks the section as initialized.
            Assert.Equal(0, Module1.InitSafeDeleteCriticalSection(section));
            Assert.True(section->m_bInitialized);
            // A failing initialization (here: no section) gives HRESULT_FROM_WIN32 of the last error.
            Assert.Equal(unchecked((int)0x80070057), Module1.InitCriticalSection(null));
            // 0x8007000E surfaces as OutOfMemoryException, while 0x80004005 becomes a COMException
            // whose ErrorCode is the same value.
            Assert.Throws<OutOfMemoryException>(() => Module1.ThrowHResult(unchecked((int)0x8007000E)));
            Assert.Equal(unchecked((int)0x80004005), Assert.Throws<COMException>(() => Module1.ThrowHResult(unchecked((int)0x80004005))).ErrorCode);
        }

        [Fact]
        public void AclSubjectWriterRefusesPseudoUsersAndUnknownTypes()
        {
            var native = New<CMF_AccessControlSubject>();
            // A user-group subject is written first, so the later failures can be checked against
            // known field values.
            var subject = new AccessControlEntrySubject { Type = AccessControlEntrySubjectType.UserGroup };
            subject.Data.Group = 12;
            Module1.ConvertToNative(subject, native);
            Assert.Equal(CMF_AccessControlEntrySubjectType.CMF_ACESJ_UserGroup, native->SubjectType);
            foreach (var type in new[] { AccessControlEntrySubjectType.PseudoUser, (AccessControlEntrySubjectType)9 })
            {
                subject.Type = type;
                // PseudoUser and the undefined type 9 both throw NotImplementedException before
                // anything is written, so the native subject still holds the user-group type and
                // the data value 12.
                Assert.Throws<NotImplementedException>(() => Module1.ConvertToNative(subject, native));
                Assert.Equal(CMF_AccessControlEntrySubjectType.CMF_ACESJ_UserGroup, native->SubjectType);
                Assert.Equal(12, native->SubjectData);
            }
        }

        [Fact]
        public void HolderHandlesAllocSetGetFreeAndReachEveryServiceHost()
        {
            var applicationHost = new ApplicationHost();
            // AllocApplicationHostHandle sets up a holder in the given native memory and returns
            // it; the holder resolves to null until SetApplicationHost fills it.
            CApplicationHostHandle* holder = Module1.AllocApplicationHostHandle(New<CApplicationHostHandle>());
            Assert.Null(Module1.GetApplicationHost(holder));
            Module1.SetApplicationHost(holder, applicationHost);
            Assert.Same(applicationHost, Module1.GetApplicationHost(holder));
            // Freeing zeroes the Handle field, and a later Get throws InvalidOperationException
            // instead of returning null.
            Module1.FreeApplicationHostHandle(holder);
            Assert.Equal(0, holder->Handle);
            Assert.Throws<InvalidOperationException>(() => Module1.GetApplicationHost(holder));

            // The three service hosts share one application host.
            var hosts = new List<IServiceHost> { new RepositoryConnectorHost(applicationHost), new IntelligenceServiceHost(applicationHost), new ObjectIndexerServiceHost(applicationHost) };
            // The native array has room for one CServiceHost per host in the list.
            var array = (CServiceHost*)NativeHeap.Allocate((uint)(3 * sizeof(CServiceHost)));
            // ConstructGeneratedWrappers fills the array in list order, tagging each slot with its
            // kind and a Holder that the matching kind-specific getter accepts.
            Module1.ConstructGeneratedWrappers(hosts, array);
            Assert.Equal(new[] { CServiceHostKind.RepositoryConnector, CServiceHostKind.Intelligence, CServiceHostKind.ObjectIndexer }, new[] { array[0].Kind, array[1].Kind, array[2].Kind });
            Assert.Same(hosts[0], Module1.GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)array[0].Holder));
            Assert.Same(hosts[1], Module1.GetIntelligenceServiceHost((CIntelligenceServiceHost*)array[1].Holder));
            Assert.Same(hosts[2], Module1.GetObjectIndexerServiceHost((CIndexerServiceHost*)array[2].Holder));
            for (int i = 0; i < 3; i++)
            {
                // Each holder is freed through the common CServiceHostHandle view, whatever its
                // kind, and freeing zeroes its first int.
                Module1.FreeServiceHostHandle((CServiceHostHandle*)array[i].Holder);
                Assert.Equal(0, *(int*)array[i].Holder);
            }
        }

        [Fact]
        public void AutomaticMetadataRequestKeepsItsCustomData()
        {
            var request = New<CMF_AutomaticMetadataRequest>();
            request->CustomData = (int)NativeHeap.AllocateString("hints");
            // The request's CustomData pointer is read as a string into the managed request.
            Assert.Equal("hints", Module1.ConvertFromNative(request).CustomData);
        }

        [Fact]
        public void ObjectVersionsWrittenBackReadAsTheSame()
        {
            // One version carries repository ids and a sort key, the other only an ID and the
            // Latest marker, so both shapes have to survive the round trip.
            var versions = new ObjVerCollection
            {
                new ObjVer { ID = 3, Type = 101, RepositoryConnectionId = "conn", RepositoryItemId = "item", Version = new ObjVerVersion { Version = 2, RepositoryObjectVersionId = "v2", SortKey = 5 } },
                new ObjVer { ID = 4, Version = ObjVerVersion.Latest() },
            };
            var array = New<CMF_ExtArray_ObjVer>();
            // WriteObjVers fills Count and an int Items pointer, which is cast back to CMF_ObjVer*
            // for reading.
            Module1.WriteObjVers(versions, array);
            Assert.Equal(versions, Module1.ConvertFromNative(array->Count, (CMF_ObjVer*)array->Items));
        }

        [Fact]
        public void ObjectInfoWrittenBackReadsBackAndIsReleased()
        {
            var lookup = new Lookup { Name = "Customer" };
            lookup.ObjID.ID = 8;
            var properties = new PropertyValueCollection { new PropertyValue(1020, new TypedValue(DataType.Lookup, lookup)) };
            var data = new ObjectVersionExWithProperties(new ObjectVersionEx { Title = "Report" }, properties, new AccessControlList { new AccessControlEntry() });
            data.ObjVer.ID = 3;
            data.Files.Add(new ObjectFile { Title = "a", Extension = "txt", LogicalSize = 4 });
            var array = New<ExtArray_ExtObjectInfo>();
            // A single ExtObjectInfo goes out, and its latest-version data holds the object
            // version, one lookup property, a one-entry ACL and one file.
            Module1.WriteExtObjectInfos(new[] { new ExtObjectInfo { LatestVisible = true, LatestObjectVersionInfo = data } }, array);
            // ObjectData is reached through the first item's LatestObjectVersionInfo, and its
            // parts are converted back one at a time.
            CMF_ObjectVersionExWP* native = &((CMF_ExtObjectInfo*)array->Items)->LatestObjectVersionInfo.ObjectData;
            var back = new ObjectVersionEx();
            Module1.ConvertFromNative(&native->ObjectVersionEx, back);
            var values = new PropertyValueCollection();
            Module1.ConvertFromNative(&native->PropertyValues, values);
            Assert.Equal(("Report", 3, "a", "txt", 4L), (back.Title, back.ObjVer.ID, back.Files[0].Title, back.Files[0].Extension, back.Files[0].LogicalSize));
            Assert.Equal(properties[0].Value, Assert.Single(values).Value);
            // The ACL is checked only by its entry count.
            Assert.Equal(1u, native->Acl.EntryCount);
            // The deleting destructor releases what the info owns, then its storage for reuse.
            Module1.ScalarDeletingDestructor((CMF_ExtObjectInfo*)array->Items, 0);
            // After the flag-0 call the property-values slot is zeroed, while the info itself
            // stays in place.
            Assert.Equal(0, native->PropertyValues.ValuesSlot);
            Module1.ScalarDeletingDestructor((CMF_ExtObjectInfo*)array->Items, 1);
            // Asking for a block of the same size right after the flag-1 call returns the address
            // just released.
            Assert.Equal(array->Items, (int)NativeHeap.Allocate((uint)sizeof(CMF_ExtObjectInfo)));
        }

        [Fact]
        public void StoreExceptionRecordsTheChainAndTheCrossDomainPayload()
        {
            var payload = new MemoryStream();
            // The exception is serialized with BinaryFormatter and placed in
            // CrossDomainExceptionStorage.Local as a cross-domain payload.
            new BinaryFormatter().Serialize(payload, new TimeoutException("remote"));
            CrossDomainExceptionStorage.Local.Set(payload.ToArray());
            var error = New<CManagedError>();
            Module1.StoreException(error, new InvalidOperationException("outer", new SerializationException("inner")));
            // StoreException takes the payload out of storage and leaves it empty.
            Assert.Null(CrossDomainExceptionStorage.Local.Get());
            // After a SerializationException the payload's message is recorded on its own first.
            var expected = new[] { ("outer", -2146233079), ("inner", -2146233076), ("remote", -2146233088), ("remote", -2146233083) };
            // Count gives four records: the outer and inner exceptions in chain order, then the
            // payload's exception twice with different HResults.
            Assert.Equal(expected.Length, error->Count);
            for (int i = 0; i < expected.Length; i++)
            {
                // Exceptions is an array of int pointers with one per record, and Message and
                // TypeName point to null-terminated UTF-16 strings.
                var record = (CManagedError.CManagedException*)((int*)error->Exceptions)[i];
                Assert.Equal(expected[i], (new string((char*)record->Message), record->HResult));
            }
            // The first record's type name is the full managed name of the outermost exception.
            Assert.Equal("System.InvalidOperationException", new string((char*)((CManagedError.CManagedException*)*(int*)error->Exceptions)->TypeName));
        }
    }
}
