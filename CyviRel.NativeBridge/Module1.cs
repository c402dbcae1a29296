/*
 * Lets native code and managed code share objects and data. Some helpers act as native object
 * lifetimes: deleting destructors, container destructors, and setup and release for BSTR, VARIANT,
 * COM pointers and critical sections. A GCHandle kept in the first slot of a native structure lets
 * that structure refer to a managed ApplicationHost. The ConvertFromNative overloads read native
 * CMF_ records at fixed byte offsets into managed CyviRel.Common.Types objects, and most of them
 * delegate nested fields to one another. Pointer and handle slots are read and written as 32-bit
 * ints, so every layout here assumes 4-byte pointers.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Reinterprets the pointer as the other container type and runs that type's destructor; this
    /// method frees no storage itself.
    /// </summary>
    internal static unsafe void DestroyContainer(std.av* p)
    {
        Destructor((std.co*)p);
    }

    /// <summary>
    /// Upper-cases the string's own text in place, so no new string is made.
    /// </summary>
    internal static unsafe void MakeUpper(ContentPackage.CPackageFeature* p)
    {
        // GetBuffer, asked for the current length, exposes the writable character buffer;
        // CharUpperW converts it up to its null terminator.
        CharUpperW(GetBuffer((ATL.CSimpleStringW*)p, GetLength((ATL.CSimpleStringW*)p)));
        // Passing -1 makes ReleaseBuffer recount the length from the null terminator; it must run
        // before the string is used again, because GetBuffer left it open for writing.
        ReleaseBuffer((ATL.CSimpleStringW*)p, -1);
    }

    /// <summary>
    /// Returns the managed host held by the GCHandle in the structure's first slot, or null if the
    /// handle was allocated but never set.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe CyviRel.ExternalConnectorHost.ApplicationHosting.ApplicationHost GetApplicationHost(CApplicationHostHandle* p)
    {
        // The first 4 bytes hold the handle value written by AllocApplicationHostHandle; casting
        // it back to GCHandle rebuilds the handle without allocating a new one.
        IntPtr handlePointer = new IntPtr(*(int*)p);
        GCHandle handle = (GCHandle)handlePointer;
        return (CyviRel.ExternalConnectorHost.ApplicationHosting.ApplicationHost)handle.Target;
    }

    /// <summary>
    /// Replaces the object referenced by the existing handle and returns the same structure
    /// pointer; the handle must already have been allocated by AllocApplicationHostHandle.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe CApplicationHostHandle* SetApplicationHost(CApplicationHostHandle* p, CyviRel.ExternalConnectorHost.ApplicationHosting.ApplicationHost t)
    {
        IntPtr handlePointer = (IntPtr)(*((int*)p));
        GCHandle handle = (GCHandle)handlePointer;
        // Setting Target changes only the referenced object, so the handle value in the native
        // slot stays valid and needs no rewrite.
        handle.Target = t;
        return p;
    }

    /// <summary>
    /// Ends the handle's life: the managed host becomes collectable and the slot is set to 0. Get,
    /// Set or Free after this would cast a zero value to GCHandle, which throws
    /// InvalidOperationException.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeApplicationHostHandle(CApplicationHostHandle* p)
    {
        IntPtr handlePointer = (IntPtr)(*((int*)p));
        GCHandle handle = (GCHandle)handlePointer;
        handle.Free();
        ((int*)p)[0] = 0;
    }

    /// <summary>
    /// Must run first in the handle's life: it creates the handle that Get, Set and Free later read
    /// back from the slot.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe CApplicationHostHandle* AllocApplicationHostHandle(CApplicationHostHandle* p)
    {
        // Allocating with a null target gives a normal handle that points at nothing yet;
        // SetApplicationHost fills it in later. The handle value is narrowed to 32 bits to fit the
        // slot.
        IntPtr handlePointer = (IntPtr)GCHandle.Alloc(null);
        ((int*)p)[0] = (int)handlePointer.ToPointer();
        return p;
    }

    /// <summary>
    /// Reinterprets the pointer as the other container type and runs its destructor, the same
    /// pattern as the other DestroyContainer overloads.
    /// </summary>
    internal static unsafe void DestroyContainer(std.cv* p)
    {
        Destructor((std.cw*)p);
    }

    /// <summary>
    /// Runs the destructor, then frees the storage only when bit 0 of flags is set, and returns p
    /// either way. With flags 1 a 40-byte object is destroyed and freed; with flags 0 the object is
    /// destroyed but its storage is left to the caller.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CManagedError.CManagedException* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            // The size passed matches this object's layout, but delete forwards only the pointer
            // to free.
            delete((void*)p, (void*)40u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern for a 4-byte string object, which holds one pointer-sized slot.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(ATL.CStringW* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)4u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern for a 20-byte error-line record.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CManagedError.CManagedException.CErrorLineData* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)20u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Releases the storage of the object a deleting destructor has destroyed; the size is the
    /// object's.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* size)
    {
        // Only the pointer reaches free; the size argument plays no part in the release.
        free(pointer);
    }

    /// <summary>
    /// Builds this variant as a copy of varSrc; on failure the variant is marked as an error and an
    /// exception is thrown.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe ATL.CComVariant* ConstructVariantCopy(ATL.CComVariant* p, ATL.CComVariant* varSrc)
    {
        ((short*)p)[0] = 0;
        // The type field was set to VT_EMPTY (0) on the line before, because VariantCopy clears
        // the destination first and would misread uninitialised memory as a live value.
        int hr = VariantCopy(((tagVARIANT*)p), ((tagVARIANT*)varSrc));
        // When the copy fails, the destination is left as VT_ERROR (10) with the failing HRESULT
        // in the value field at byte offset 8, so it is still valid to clear after ThrowHResult
        // throws.
        if ((hr < 0))
        {
            ((short*)p)[0] = 10;
            ((int*)p)[2] = hr;
            ThrowHResult(hr);
        }
        return p;
    }

    /// <summary>
    /// Frees whatever the variant owns, such as a string or interface, through VariantClear.
    /// </summary>
    internal static unsafe void ClearVariant(ATL.CComVariant* p)
    {
        VariantClear(((tagVARIANT*)p));
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsLessThan(ATL.CStringW* str1, ATL.CStringW* str2)
    {
        // Compares str1 with str2's raw text; a result below zero means str1 orders first, which
        // gives a strict less-than suitable for sorted containers.
        return (Compare(str1, GetString((ATL.CSimpleStringW*)str2)) < 0);
    }

    /// <summary>
    /// Turns a failing HRESULT into an MFC exception and never returns normally. Out-of-memory gets
    /// its own memory exception, and every other code becomes an OLE exception carrying hr.
    /// </summary>
    internal static void ThrowHResult(int hr)
    {
        if ((hr == E_OUTOFMEMORY))
        {
            AfxThrowMemoryException();
        }
        AfxThrowOleException(hr);
    }

    /// <summary>
    /// Returns the raw interface pointer in the wrapper's first slot, with no reference-count call
    /// here.
    /// </summary>
    internal static unsafe CyviRelAPIExternalConnectors.IVault* GetVaultPointer(ATL.CComPtrVault* p)
    {
        return ((CyviRelAPIExternalConnectors.IVault*)(*((int*)p)));
    }

    /// <summary>
    /// Starts the wrapper as a null pointer, so later release or assignment code sees nothing to
    /// free.
    /// </summary>
    internal static unsafe ATL.ey* InitComPointer(ATL.ey* p)
    {
        ((int*)p)[0] = 0;
        return p;
    }

    /// <summary>
    /// Returns 0 on success or an HRESULT built from the Win32 error, never throwing.
    /// </summary>
    internal static unsafe int InitCriticalSection(ATL.CComCriticalSection* p)
    {
        uint lastError;
        int result = 0;
        // Spin count and flags are both 0; a zero return from InitializeCriticalSectionEx means
        // failure.
        if ((InitializeCriticalSectionEx(((_RTL_CRITICAL_SECTION*)p), 0u, 0u) == 0))
        {
            lastError = GetLastError();
            uint hresult;
            // A last error that is already zero or negative is passed through as is.
            if ((((int)lastError) <= 0))
            {
                hresult = lastError;
            }
            else
            {
                // A positive Win32 code is wrapped as a failure HRESULT in the Win32 facility; for
                // example, error 5 becomes 0x80070005.
                hresult = ((lastError & 0xFFFF) | 0x80070000);
            }
            result = ((int)hresult);
        }
        return result;
    }

    /// <summary>
    /// Initialises the section and records success in byte 24.
    /// </summary>
    internal static unsafe int InitSafeDeleteCriticalSection(ATL.CComSafeDeleteCriticalSection* p)
    {
        int hr = InitCriticalSection(((ATL.CComCriticalSection*)p));
        // The flag at byte 24 is set only on success, so after a failure it keeps whatever value
        // it had before.
        if ((hr >= 0))
        {
            ((sbyte*)p)[24] = 1;
        }
        return hr;
    }

    /// <summary>
    /// Returns 0 without doing any work.
    /// </summary>
    internal static int _AfxInitManaged()
    {
        return 0;
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    internal static unsafe IUnknown* GetUnknownPointer(IUnknown* p)
    {
        return p;
    }

    /// <summary>
    /// Has an empty body, so the critical section is not deleted here.
    /// </summary>
    internal static unsafe void ReleaseCriticalSection(ATL.CComCriticalSection* p)
    {
    }

    /// <summary>
    /// Returns 1 when the GUID's four 32-bit words equal the fixed values below and 0 otherwise,
    /// stopping at the first word that differs.
    /// </summary>
    internal static unsafe int IsIUnknownGuid(_GUID* rguid1)
    {
        int result;
        if (((((*((int*)rguid1) == 0) && (((int*)rguid1)[1] == 0)) && (((int*)rguid1)[2] == 0xC0)) && (((int*)rguid1)[3] == 0x46000000)))
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Compares two GUIDs as four 32-bit words, covering all 16 bytes; it returns 1 only when every
    /// word matches and stops at the first mismatch.
    /// </summary>
    internal static unsafe int InlineIsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        int result;
        if (((((*((int*)rguid1) == *((int*)rguid2)) && (((int*)rguid1)[1] == ((int*)rguid2)[1])) && (((int*)rguid1)[2] == ((int*)rguid2)[2])) && (((int*)rguid1)[3] == ((int*)rguid2)[3])))
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Starts the BSTR wrapper empty (a null BSTR) so that later assignment or freeing has nothing
    /// stale to release.
    /// </summary>
    internal static unsafe ATL.CComBSTR* InitBstr(ATL.CComBSTR* p)
    {
        ((int*)p)[0] = 0;
        return p;
    }

    /// <summary>
    /// Converts the variant to vtNew, taking pSrc as the source or, when pSrc is null, converting
    /// the variant in place. The HRESULT from VariantChangeType is returned, not thrown.
    /// </summary>
    internal static unsafe int ChangeVariantType(ATL.CComVariant* p, ushort vtNew, tagVARIANT* pSrc)
    {
        tagVARIANT* source;
        if ((pSrc != null))
        {
            source = pSrc;
        }
        else
        {
            source = (tagVARIANT*)p;
        }
        return VariantChangeType((tagVARIANT*)p, source, 0, vtNew);
    }

    /// <summary>
    /// Replaces the held BSTR with a fresh copy of pSrc and returns p.
    /// </summary>
    internal static unsafe ATL.CComBSTR* AssignBstr(ATL.CComBSTR* p, char* pSrc)
    {
        uint current = ((uint)(*((int*)p)));
        // Assigning the pointer that is already held does nothing; freeing it first would leave
        // nothing to copy from.
        if ((pSrc != (char*)current))
        {
            // The old string is freed before allocating; SysFreeString ignores a null BSTR, so an
            // empty wrapper is fine.
            SysFreeString(current);
            if ((pSrc != null))
            {
                char* allocated = SysAllocString(pSrc);
                ((int*)p)[0] = (int)allocated;
                // If SysAllocString fails, the slot already holds null, so the wrapper stays empty
                // when the out-of-memory exception is thrown.
                if ((allocated != null))
                {
                    return p;
                }
                ThrowHResult(E_OUTOFMEMORY);
            }
            ((int*)p)[0] = 0;
        }
        return p;
    }

    /// <summary>
    /// Moves ownership of the BSTR from src to p; src is zeroed so only p will free the string.
    /// </summary>
    internal static unsafe ATL.CComBSTR* MoveBstr(ATL.CComBSTR* p, ATL.CComBSTR* src)
    {
        ((int*)p)[0] = ((int*)src)[0];
        ((int*)src)[0] = 0;
        return p;
    }

    /// <summary>
    /// Frees the held string but leaves the pointer in the slot, so the wrapper must not be freed
    /// or read again afterwards.
    /// </summary>
    internal static unsafe void FreeBstr(ATL.CComBSTR* p)
    {
        SysFreeString(((uint)(*((int*)p))));
    }

    /// <summary>
    /// Same destroy-then-optionally-free pattern; the array header is 8 bytes.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_PropertyValueArray* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)8u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern, freeing 272 bytes when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjectVersionEx* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)272u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern, freeing 296 bytes when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjectVersionExWP* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)296u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_ExternalView* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)28u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjVer* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)40u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Hands the held error-info pointer to the caller and clears the slot, so the wrapper will not
    /// release it again; the caller now owns that reference.
    /// </summary>
    internal static unsafe IErrorInfo* DetachErrorInfo(ATL.CComPtrErrorInfo* p)
    {
        int errorInfo = ((int*)p)[0];
        ((int*)p)[0] = 0;
        return ((IErrorInfo*)errorInfo);
    }

    /// <summary>
    /// Same pattern, freeing 24 bytes when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_ExtensionAuthenticationTarget* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)24u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern, freeing 496 bytes, the largest size handled by these destructors after 544.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjectDataForIX* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)496u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjVerDataForMIX* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)208u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_ObjIDInfoForMIX* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)144u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_FileInfoForFIX* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)128u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_RepositoryIndexerOptions* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)104u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_FolderData* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)240u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Same pattern, freeing 544 bytes when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_ExtObjectInfo* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)544u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_VersionVisibilityCheckResult* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)48u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_SearchResultsItem* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)296u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Returns the held error-info pointer without clearing the slot; ownership stays with the
    /// wrapper.
    /// </summary>
    internal static unsafe IErrorInfo* PeekErrorInfo(ATL.CComPtrErrorInfo* p)
    {
        return ((IErrorInfo*)(((int*)p)[0]));
    }

    /// <summary>
    /// Exposes the slot's address so a callee can write an interface pointer straight into the
    /// wrapper.
    /// </summary>
    internal static unsafe IErrorInfo** GetErrorInfoAddress(ATL.CComPtrErrorInfo* p)
    {
        return ((IErrorInfo**)p);
    }

    /// <summary>
    /// Starts this wrapper as a null pointer, like the other InitComPointer overload.
    /// </summary>
    internal static unsafe ATL.hq* InitComPointer(ATL.hq* p)
    {
        ((int*)p)[0] = 0;
        return p;
    }

    internal static unsafe void DestroyContainer(bb* p)
    {
        Destructor((std.cg*)p);
    }

    /// <summary>
    /// Same pattern; 144 bytes is also the stride used when walking a native folder array.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_Folder* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)144u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(bh* p)
    {
        Destructor((std.bu*)p);
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_PluginInfo* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)52u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(be* p)
    {
        Destructor((std.cb*)p);
    }

    /// <summary>
    /// Same pattern for a 12-byte file ID record.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_FileID* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)12u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(bd* p)
    {
        Destructor((std.cd*)p);
    }

    /// <summary>
    /// Same pattern, freeing 136 bytes when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_File* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)136u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(bf* p)
    {
        Destructor((std.ca*)p);
    }

    internal static unsafe void DestroyContainer(bk* p)
    {
        Destructor((std.br*)p);
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_PropertyValueSuggestion* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)136u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(bl* p)
    {
        Destructor((std.bp*)p);
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_RepositoryACLSubject* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)28u);
        }
        return (void*)p;
    }

    internal static unsafe void DestroyContainer(bg* p)
    {
        Destructor((std.bw*)p);
    }

    /// <summary>
    /// Same pattern for a 12-byte access control entry.
    /// </summary>
    internal static unsafe void* ScalarDeletingDestructor(CMF_AccessControlEntry* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)12u);
        }
        return (void*)p;
    }

    internal static unsafe void* ScalarDeletingDestructor(CMF_AuxObjectIndexerSettings* p, uint flags)
    {
        Destructor(p);
        if (((flags & 1) != 0))
        {
            delete((void*)p, (void*)68u);
        }
        return (void*)p;
    }

    /// <summary>
    /// Creates a new managed settings object and fills it from the native record.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.AuxObjectIndexerSettings ConvertFromNative(CMF_AuxObjectIndexerSettings* source)
    {
        CyviRel.Common.Types.AuxObjectIndexerSettings target = new CyviRel.Common.Types.AuxObjectIndexerSettings();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Reads the native settings by fixed offsets: a string pointer at 0, flags at bytes 4 and 32
    /// to 40, string lists through their accessors, and two 32-bit intervals at 60 and 64.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_AuxObjectIndexerSettings* source, CyviRel.Common.Types.AuxObjectIndexerSettings target)
    {
        uint indexerIdPointer = ((uint)(*((int*)source)));
        string indexerId;
        // A null native string pointer becomes a null managed string instead of an empty one.
        if ((indexerIdPointer != 0))
        {
            indexerId = new string((char*)indexerIdPointer);
        }
        else
        {
            indexerId = null;
        }
        target.IndexerId = indexerId;
        byte rawIndexDocumentVault;
        // Any nonzero byte counts as true, so flag bytes other than 0 or 1 still map cleanly to a
        // bool.
        if ((((byte*)source)[4] == 0))
        {
            rawIndexDocumentVault = 0;
        }
        else
        {
            rawIndexDocumentVault = 1;
        }
        target.IndexDocumentVault = rawIndexDocumentVault != 0;
        // Nested arrays are filled into the target's existing collections, which must therefore be
        // non-null.
        ConvertFromNative(GetExternalRepositoryPaths(source), target.ExternalRepositoryPaths);
        ConvertFromNative(GetExternalRepositoryPathsToExclude(source), target.ExternalRepositoryPathsToExclude);
        ConvertFromNative(GetObjectTypeFilter(source), target.ObjectTypeFilter);
        byte rawIndexObjectsWithNoFiles;
        if ((((byte*)source)[32] == 0))
        {
            rawIndexObjectsWithNoFiles = 0;
        }
        else
        {
            rawIndexObjectsWithNoFiles = 1;
        }
        target.IndexObjectsWithNoFiles = rawIndexObjectsWithNoFiles != 0;
        byte rawIndexUnmanagedObjects;
        if ((((byte*)source)[33] == 0))
        {
            rawIndexUnmanagedObjects = 0;
        }
        else
        {
            rawIndexUnmanagedObjects = 1;
        }
        target.IndexUnmanagedObjects = rawIndexUnmanagedObjects != 0;
        byte rawIndexManagedObjects;
        if ((((byte*)source)[34] == 0))
        {
            rawIndexManagedObjects = 0;
        }
        else
        {
            rawIndexManagedObjects = 1;
        }
        target.IndexManagedObjects = rawIndexManagedObjects != 0;
        byte rawReindexAfterObjectsChanged;
        if ((((byte*)source)[35] == 0))
        {
            rawReindexAfterObjectsChanged = 0;
        }
        else
        {
            rawReindexAfterObjectsChanged = 1;
        }
        target.ReindexAfterObjectsChanged = rawReindexAfterObjectsChanged != 0;
        byte rawReindexAfterObjectDestroyed;
        if ((((byte*)source)[36] == 0))
        {
            rawReindexAfterObjectDestroyed = 0;
        }
        else
        {
            rawReindexAfterObjectDestroyed = 1;
        }
        target.ReindexAfterObjectDestroyed = rawReindexAfterObjectDestroyed != 0;
        byte rawIndexCheckedOutObjects;
        if ((((byte*)source)[37] == 0))
        {
            rawIndexCheckedOutObjects = 0;
        }
        else
        {
            rawIndexCheckedOutObjects = 1;
        }
        target.IndexCheckedOutObjects = rawIndexCheckedOutObjects != 0;
        byte rawIndexAllVersions;
        if ((((byte*)source)[38] == 0))
        {
            rawIndexAllVersions = 0;
        }
        else
        {
            rawIndexAllVersions = 1;
        }
        target.IndexAllVersions = rawIndexAllVersions != 0;
        byte rawReindexFileChangesOnly;
        if ((((byte*)source)[39] == 0))
        {
            rawReindexFileChangesOnly = 0;
        }
        else
        {
            rawReindexFileChangesOnly = 1;
        }
        target.ReindexFileChangesOnly = rawReindexFileChangesOnly != 0;
        byte rawIndexFolderObjects;
        if ((((byte*)source)[40] == 0))
        {
            rawIndexFolderObjects = 0;
        }
        else
        {
            rawIndexFolderObjects = 1;
        }
        target.IndexFolderObjects = rawIndexFolderObjects != 0;
        uint requiredIndex = 0;
        // The count is checked once before the loop and again after each item, so an empty array
        // adds nothing.
        if ((requiredIndex < GetRequiredFileExtensionCount(source)))
        {
            do
            {
                CyviRel.Common.Types.WrappedString requiredExtension = new CyviRel.Common.Types.WrappedString();
                // Entries are 4-byte string pointers; for example, index 2 reads the pointer at
                // byte offset 8 of the array.
                uint requiredPointer = ((uint)(*((int*)((byte*)GetRequiredFileExtensions(source) + requiredIndex * 4))));
                string requiredValue;
                if ((requiredPointer != 0))
                {
                    requiredValue = new string((char*)requiredPointer);
                }
                else
                {
                    requiredValue = null;
                }
                requiredExtension.Value = requiredValue;
                ((System.Collections.ObjectModel.Collection<CyviRel.Common.Types.WrappedString>)target.RequiredFileExtensions).Add(requiredExtension);
                requiredIndex = (requiredIndex + 1);
            }
            while ((requiredIndex < GetRequiredFileExtensionCount(source)));
        }
        uint ignoredIndex = 0;
        if ((ignoredIndex < GetIgnoredFileExtensionCount(source)))
        {
            do
            {
                CyviRel.Common.Types.WrappedString ignoredExtension = new CyviRel.Common.Types.WrappedString();
                // Same 4-byte stride as the required-extension list.
                uint ignoredPointer = ((uint)(*((int*)((byte*)GetIgnoredFileExtensions(source) + ignoredIndex * 4))));
                string ignoredValue;
                if ((ignoredPointer != 0))
                {
                    ignoredValue = new string((char*)ignoredPointer);
                }
                else
                {
                    ignoredValue = null;
                }
                ignoredExtension.Value = ignoredValue;
                ((System.Collections.ObjectModel.Collection<CyviRel.Common.Types.WrappedString>)target.IgnoredFileExtensions).Add(ignoredExtension);
                ignoredIndex = (ignoredIndex + 1);
            }
            while ((ignoredIndex < GetIgnoredFileExtensionCount(source)));
        }
        // Both intervals are stored as signed 32-bit words and reinterpreted as unsigned, so the
        // bit pattern is kept unchanged.
        target.QuickReindexIntervalInHours = ((uint)(*((int*)((byte*)source + 60))));
        target.FullReindexIntervalInHours = ((uint)(*((int*)((byte*)source + 64))));
    }

    internal static unsafe CyviRel.Common.Types.CallInformation ConvertFromNative(CMF_ExtensionCallInformation* source)
    {
        CyviRel.Common.Types.CallInformation target = new CyviRel.Common.Types.CallInformation();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Fills call information from a native record: user ID at 0, special user type at 4, session
    /// flag at 8, a 64-byte session ID from 9, a GUID at 76, and permission flags at 92 to 94.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ExtensionCallInformation* source, CyviRel.Common.Types.CallInformation target)
    {
        target.UserID = *((int*)source);
        // The raw integer is cast to the enum unchecked, so a value with no named member still
        // passes through.
        target.SpecialUserType = (CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType)(*((int*)((byte*)source + 4)));
        byte rawHasSession;
        if ((((byte*)source)[8] == 0))
        {
            rawHasSession = 0;
        }
        else
        {
            rawHasSession = 1;
        }
        target.HasSession = rawHasSession != 0;
        IntPtr sessionIdPointer = (IntPtr)(((byte*)source) + 9);
        // Copies exactly 64 bytes into SessionID from index 0; the array must hold at least 64
        // elements, or Marshal.Copy throws.
        Marshal.Copy(sessionIdPointer, target.SessionID, 0, 64);
        // The GUID is rebuilt field by field from its native layout: a 32-bit part at 76, two
        // 16-bit parts at 80 and 82, then 8 single bytes at 84 to 91.
        Guid callerActivityId = new Guid(((uint)(*((int*)((byte*)source + 76)))), (*((ushort*)((byte*)source + 80))), (*((ushort*)((byte*)source + 82))), (*((byte*)source + 84)), (*((byte*)source + 85)), (*((byte*)source + 86)), (*((byte*)source + 87)), (*((byte*)source + 88)), (*((byte*)source + 89)), (*((byte*)source + 90)), (*((byte*)source + 91)));
        target.CallerActivityId = callerActivityId;
        byte rawUserCanSeeAllObjects;
        if ((((byte*)source)[92] == 0))
        {
            rawUserCanSeeAllObjects = 0;
        }
        else
        {
            rawUserCanSeeAllObjects = 1;
        }
        target.UserCanSeeAllObjects = rawUserCanSeeAllObjects != 0;
        byte rawUserCanEditAndDeleteAllObjects;
        if ((((byte*)source)[93] == 0))
        {
            rawUserCanEditAndDeleteAllObjects = 0;
        }
        else
        {
            rawUserCanEditAndDeleteAllObjects = 1;
        }
        target.UserCanEditAndDeleteAllObjects = rawUserCanEditAndDeleteAllObjects != 0;
        byte rawUserCanSeeDeletedObjects;
        if ((((byte*)source)[94] == 0))
        {
            rawUserCanSeeDeletedObjects = 0;
        }
        else
        {
            rawUserCanSeeDeletedObjects = 1;
        }
        target.UserCanSeeDeletedObjects = rawUserCanSeeDeletedObjects != 0;
        ConvertFromNative(GetClientCapabilities(source), target.ClientCapabilities);
    }

    internal static unsafe CyviRel.Common.Types.Class ConvertFromNative(CMF_Class* source)
    {
        CyviRel.Common.Types.Class target = new CyviRel.Common.Types.Class();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Reads only the fields at offsets 92 to 104: three 32-bit IDs and one flag byte; earlier
    /// bytes of the record are not read here.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_Class* source, CyviRel.Common.Types.Class target)
    {
        target.DefaultWorkflow = *((int*)((byte*)source + 92));
        target.ObjectType = *((int*)((byte*)source + 96));
        target.NamePropertyDef = *((int*)((byte*)source + 100));
        byte rawForceWorkflow;
        if ((((byte*)source)[104] == 0))
        {
            rawForceWorkflow = 0;
        }
        else
        {
            rawForceWorkflow = 1;
        }
        target.ForceWorkflow = rawForceWorkflow != 0;
    }

    /// <summary>
    /// Writes the six capabilities as one-byte booleans at offsets 0 to 5, the same layout the
    /// matching ConvertFromNative reads.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ClientCapabilities source, CMF_ClientCapabilities* target)
    {
        *((bool*)target) = source.PropertyDefSearchabilitySupported;
        *((bool*)target + 1) = source.UnmanagedObjectsSupported;
        *((bool*)target + 2) = source.ExtensionAuthenticationDataPushSupported;
        *((bool*)target + 3) = source.CustomApiDataPushSupported;
        *((bool*)target + 4) = source.UnknownFileSizeSupported;
        *((bool*)target + 5) = source.TypedMetadataSuggestionsSupported;
    }

    /// <summary>
    /// Reads the six capability bytes written by ConvertToNative; any nonzero byte is true.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ClientCapabilities* source, CyviRel.Common.Types.ClientCapabilities target)
    {
        byte rawPropertyDefSearchability;
        if ((((byte*)source)[0] == 0))
        {
            rawPropertyDefSearchability = 0;
        }
        else
        {
            rawPropertyDefSearchability = 1;
        }
        target.PropertyDefSearchabilitySupported = rawPropertyDefSearchability != 0;
        byte rawUnmanagedObjects;
        if ((((byte*)source)[1] == 0))
        {
            rawUnmanagedObjects = 0;
        }
        else
        {
            rawUnmanagedObjects = 1;
        }
        target.UnmanagedObjectsSupported = rawUnmanagedObjects != 0;
        byte rawAuthenticationDataPush;
        if ((((byte*)source)[2] == 0))
        {
            rawAuthenticationDataPush = 0;
        }
        else
        {
            rawAuthenticationDataPush = 1;
        }
        target.ExtensionAuthenticationDataPushSupported = rawAuthenticationDataPush != 0;
        byte rawCustomApiDataPush;
        if ((((byte*)source)[3] == 0))
        {
            rawCustomApiDataPush = 0;
        }
        else
        {
            rawCustomApiDataPush = 1;
        }
        target.CustomApiDataPushSupported = rawCustomApiDataPush != 0;
        byte rawUnknownFileSize;
        if ((((byte*)source)[4] == 0))
        {
            rawUnknownFileSize = 0;
        }
        else
        {
            rawUnknownFileSize = 1;
        }
        target.UnknownFileSizeSupported = rawUnknownFileSize != 0;
        byte rawTypedMetadataSuggestions;
        if ((((byte*)source)[5] == 0))
        {
            rawTypedMetadataSuggestions = 0;
        }
        else
        {
            rawTypedMetadataSuggestions = 1;
        }
        target.TypedMetadataSuggestionsSupported = rawTypedMetadataSuggestions != 0;
    }

    internal static unsafe CyviRel.Common.Types.ExtensionAuthenticationResponse ConvertFromNative(CMF_ExtensionAuthenticationResponse* source)
    {
        CyviRel.Common.Types.ExtensionAuthenticationResponse target = new CyviRel.Common.Types.ExtensionAuthenticationResponse();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Takes the configuration name from the string pointer at offset 0, with null staying null,
    /// then fills the existing Output collection.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ExtensionAuthenticationResponse* source, CyviRel.Common.Types.ExtensionAuthenticationResponse target)
    {
        uint namePointer = ((uint)(*((int*)source)));
        string configurationName;
        if ((namePointer != 0))
        {
            configurationName = new string((char*)namePointer);
        }
        else
        {
            configurationName = null;
        }
        target.ConfigurationName = configurationName;
        ConvertFromNative(GetOutput(source), target.Output);
    }

    internal static unsafe CyviRel.Common.Types.ExternalRepositoryID ConvertFromNative(CMF_ExternalRepositoryID* source)
    {
        CyviRel.Common.Types.ExternalRepositoryID target = new CyviRel.Common.Types.ExternalRepositoryID();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Reads two string pointers, the connection ID at offset 0 and the item ID at offset 4; each
    /// may be null.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ExternalRepositoryID* source, CyviRel.Common.Types.ExternalRepositoryID target)
    {
        uint connectionIdPointer = ((uint)(*((int*)source)));
        string connectionId;
        if ((connectionIdPointer != 0))
        {
            connectionId = new string((char*)connectionIdPointer);
        }
        else
        {
            connectionId = null;
        }
        target.RepositoryConnectionId = connectionId;
        uint itemIdPointer = ((uint)(*((int*)((byte*)source + 4))));
        string itemId;
        if ((itemIdPointer != 0))
        {
            itemId = new string((char*)itemIdPointer);
        }
        else
        {
            itemId = null;
        }
        target.RepositoryItemId = itemId;
    }

    /// <summary>
    /// Walks count native folders at a 144-byte stride and appends one managed Folder per element;
    /// a count of 0 adds nothing.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_FolderArray* arrSource, CyviRel.Common.Types.FolderCollection arrTarget)
    {
        CMF_Folder* items = GetItems(arrSource);
        uint count = GetCount(arrSource);
        if ((count > 0))
        {
            CMF_Folder* current = items;
            uint remaining = count;
            do
            {
                CyviRel.Common.Types.Folder folder = new CyviRel.Common.Types.Folder();
                ConvertFromNative(current, folder);
                ((System.Collections.ObjectModel.Collection<CyviRel.Common.Types.Folder>)arrTarget).Add(folder);
                // 144 bytes is the size of one native folder, matching its deleting destructor.
                current = (CMF_Folder*)(((byte*)current) + 144);
                remaining--;
            }
            while ((remaining > 0));
        }
    }

    /// <summary>
    /// Bit 0 sets FolderInfoRequested and bit 1 sets LocationRequested; other bits are ignored. For
    /// example, 3 sets both and 2 sets only LocationRequested.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.FolderDataRequestFlags target)
    {
        target.FolderInfoRequested = (byte)(*((int*)source) & 1) != 0;
        target.LocationRequested = (byte)((*((int*)source) >> 1) & 1) != 0;
    }

    /// <summary>
    /// A null native partition sets target to null; otherwise target is reused, or created if null,
    /// and then filled.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_IndexerPartition* psource, ref CyviRel.Common.Types.IndexerPartition target)
    {
        if ((psource == null))
        {
            target = null;
        }
        else
        {
            if (((object)target == null))
            {
                target = new CyviRel.Common.Types.IndexerPartition();
            }
            // The existing PartitioningRule object is updated in place, so it must be non-null on
            // the target.
            CyviRel.Common.Types.IndexerPartitioningRule rule = target.PartitioningRule;
            CMF_IndexerPartitioningRule* nativeRule;
            nativeRule = GetPartitioningRule(psource);
            // The rule's mode is at offset 0 and its partition count at 4; the partition ID is at
            // offset 8 of the partition record itself.
            rule.PartitioningMode = (CyviRel.Common.Types.IndexerPartitioningMode)(*((int*)nativeRule));
            rule.PartitionCount = ((uint)(*((int*)((byte*)nativeRule + 4))));
            target.PartitionId = ((uint)(*((int*)((byte*)psource + 8))));
        }
    }

    internal static unsafe CyviRel.Common.Types.IndexingRequest ConvertFromNative(CMF_IndexingRequest* source)
    {
        CyviRel.Common.Types.IndexingRequest target = new CyviRel.Common.Types.IndexingRequest();
        ConvertFromNative(source, target);
        return target;
    }

    /// <summary>
    /// Reads control flags from offset 0 and strings at 4 and 8, then nested partition and
    /// last-version data.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_IndexingRequest* source, CyviRel.Common.Types.IndexingRequest target)
    {
        CyviRel.Common.Types.IndexerPartition partition = null;
        ConvertFromNative(((uint*)source), target.ControlFlags);
        uint connectionIdPointer = ((uint)(*((int*)((byte*)source + 4))));
        string connectionId;
        if ((connectionIdPointer != 0))
        {
            connectionId = new string((char*)connectionIdPointer);
        }
        else
        {
            connectionId = null;
        }
        target.ExternalRepositoryConnectionId = connectionId;
        uint indexerIdPointer = ((uint)(*((int*)((byte*)source + 8))));
        string indexerId;
        if ((indexerIdPointer != 0))
        {
            indexerId = new string((char*)indexerIdPointer);
        }
        else
        {
            indexerId = null;
        }
        target.AuxiliaryIndexerId = indexerId;
        partition = target.Partition;
        // The partition goes through a local variable by ref and is written back, so a null native
        // partition clears target.Partition.
        ConvertFromNative(GetPartition(source), ref partition);
        target.Partition = partition;
        ConvertFromNative(GetLastVersion(source), target.LastVersion);
    }

    /// <summary>
    /// Bit 0 sets AcceptModifications and bit 1 sets AcceptDestructions; other bits are ignored.
    /// </summary>
    internal static unsafe void ConvertFromNative(uint* source, CyviRel.Common.Types.IndexingRequestFlags target)
    {
        target.AcceptModifications = (byte)(*((int*)source) & 1) != 0;
        target.AcceptDestructions = (byte)((*((int*)source) >> 1) & 1) != 0;
    }

    /// <summary>
    /// Appends count 32-bit integers from the native buffer in order; a count of 0 adds nothing.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_IntegerArray* arrSource, CyviRel.Common.Types.IntegerCollection arrTarget)
    {
        int* items = GetItems(arrSource);
        uint count = GetCount(arrSource);
        uint index = 0;
        if ((index < count))
        {
            do
            {
                ((System.Collections.ObjectModel.Collection<int>)arrTarget).Add(*((int*)((byte*)items + index * 4)));
                index = (index + 1);
            }
            while ((index < count));
        }
    }

    /// <summary>
    /// A null native ID sets target to null; otherwise target is reused, or created if null.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_ItemID* psource, ref CyviRel.Common.Types.ItemID target)
    {
        if ((psource == null))
        {
            target = null;
        }
        else
        {
            if (((object)target == null))
            {
                target = new CyviRel.Common.Types.ItemID();
            }
            // The repository connection and item strings are filled through the
            // ExternalRepositoryID overload before the numeric ID at offset 0 is read.
            ConvertFromNative(GetRepositoryID(psource), ((CyviRel.Common.Types.ExternalRepositoryID)target));
            target.ID = *((int*)psource);
        }
    }

    /// <summary>
    /// Creates a new timestamp and copies the native 64-bit values into its Values collection.
    /// </summary>
    internal static unsafe CyviRel.Common.Types.LogicalTimestampInteger ConvertFromNative(CMF_LogicalTimestampInteger* source)
    {
        CyviRel.Common.Types.LogicalTimestampInteger target = new CyviRel.Common.Types.LogicalTimestampInteger();
        CopyInt64Array(GetValue(source), target.Values);
        return target;
    }

    /// <summary>
    /// Reads the name pointer at offset 0, with null staying null, then fills the existing Value
    /// object from the nested native value.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_NamedValue* source, CyviRel.Common.Types.NamedValue target)
    {
        uint namePointer = ((uint)(*((int*)source)));
        string name;
        if ((namePointer != 0))
        {
            name = new string((char*)namePointer);
        }
        else
        {
            name = null;
        }
        target.Name = name;
        ConvertFromNative(GetValue(source), target.Value);
    }

    /// <summary>
    /// Walks count named values at a 112-byte stride and appends one managed entry per element.
    /// </summary>
    internal static unsafe void ConvertFromNative(CMF_NamedValueArray* arrSource, CyviRel.Common.Types.NamedValueCollection arrTarget)
    {
        CMF_NamedValue* items = GetItems(arrSource);
        uint count = GetCount(arrSource);
        if ((count > 0))
        {
            CMF_NamedValue* current = items;
            uint remaining = count;
            do
            {
                CyviRel.Common.Types.NamedValue namedValue = new CyviRel.Common.Types.NamedValue();
                ConvertFromNative(current, namedValue);
                ((System.Collections.ObjectModel.Collection<CyviRel.Common.Types.NamedValue>)arrTarget).Add(namedValue);
                current = (CMF_NamedValue*)(((byte*)current) + 112);
                remaining--;
            }
            while ((remaining > 0));
        }
    }

    /// <summary>
    /// Builds a bitmask in which each capability that is true sets one bit, from 1 for
    /// CanHaveHistory to 8192 for AddAndRemoveFiles. For example, CanHaveHistory and CanBeDeleted
    /// alone give 1 | 8 = 9. The target is zeroed first so no earlier bits survive.
    /// </summary>
    internal static unsafe void ConvertToNative(CyviRel.Common.Types.ObjectCapabilityFlags source, uint* target)
    {
        ((int*)target)[0] = 0;
        if (source.CanHaveHistory)
        {
            ((int*)target)[0] = (*((int*)target) | 1);
        }
        if (source.CanHaveRelationships)
        {
            ((int*)target)[0] = (*((int*)target) | 2);
        }
        if (source.EditableOldVersionDetails)
        {
            ((int*)target)[0] = (*((int*)target) | 4);
        }
        if (source.CanBeDeleted)
        {
            ((int*)target)[0] = (*((int*)target) | 8);
        }
        if (source.CanBeDestroyed)
        {
            ((int*)target)[0] = (*((int*)target) | 16);
        }
        if (source.CanBeUndeleted)
        {
            ((int*)target)[0] = (*((int*)target) | 32);
        }
        if (source.CanBeRenamed)
        {
            ((int*)target)[0] = (*((int*)target) | 64);
        }
        if (source.EditableMetadata)
        {
            ((int*)target)[0] = (*((int*)target) | 128);
        }
        if (source.EditableAssignments)
        {
            ((int*)target)[0] = (*((int*)target) | 256);
        }
        if (source.EditableWorkflows)
        {
            ((int*)target)[0] = (*((int*)target) | 512);
        }
        if (source.EditableFiles)
        {
            ((int*)target)[0] = (*((int*)target) | 1024);
        }
        if (source.EditableVersionComments)
        {
            ((int*)target)[0] = (*((int*)target) | 2048);
        }
        if (source.SingleFileMultiFileConversion)
        {
            ((int*)target)[0] = (*((int*)target) | 4096);
        }
        if (source.AddAndRemoveFiles)
        {
            ((int*)target)[0] = (*((int*)target) | 8192);
        }
    }
}
