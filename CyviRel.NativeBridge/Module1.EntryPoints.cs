using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

/// <summary>
/// The entry points the native server calls, the native holders of the managed hosts and the ATL
/// and MFC helpers they use.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Copies a native Int64 array to a managed Int64Collection.
	/// </summary>
	/// <param name="arrSource">Native array to copy from.</param>
	/// <param name="arrTarget">Managed collection to copy to.</param>
	internal unsafe static void CopyInt64Array(CMF_Int64Array* arrSource, Int64Collection arrTarget)
	{
		uint index;
		uint count;
		_LARGE_INTEGER* values;
		// Items are appended; arrTarget is not cleared first. Elements are 8 bytes wide, so index
		// 3 is at byte offset 24. A count of zero adds nothing.
		values = GetItems(arrSource);
		count = GetCount(arrSource);
		index = 0u;
		if (index < count)
		{
			do
			{
				arrTarget.Add(*(long*)((byte*)values + index * 8u));
				index++;
			}
			while (index < count);
		}
	}

	/// <summary>
	/// Copies a native item info structure to an ExtIdInfo object.
	/// </summary>
	/// <param name="source">Native structure to copy from.</param>
	/// <param name="target">ExtIdInfo object to copy to.</param>
	internal unsafe static void CopyExtIdInfo(CMF_ItemInfo* source, ExtIdInfo target)
	{
		// Offset 20 holds the status as an int, and offset 24 holds a 32-bit pointer to a
		// null-terminated UTF-16 string.
		target.ExtIDStatus = (ExtIdStatus)(*(int*)((byte*)source + 20));
		string extId;
		char* value;
		value = (char*)(*(int*)((byte*)source + 24));
		// A null pointer gives a null ExtId, which differs from the empty string read from a
		// pointer to a bare terminator.
		if (value != null)
		{
			extId = new string(value);
		}
		else
		{
			extId = null;
		}
		target.ExtId = extId;
	}

	/// <summary>
	/// Destroys ACL.
	/// </summary>
	/// <param name="p">ACL structure to destroy.</param>
	/// <param name="flags">Deletion flags.</param>
	internal unsafe static void* DestroyAcl(CMF_ACL* p, uint flags)
	{
		Destructor(p);
		// Bit 0 of flags also frees the 8-byte structure. Without it only the contents are
		// destroyed.
		if ((flags & 1u) != 0u)
		{
			delete((void*)p, 8u);
		}
		return (void*)p;
	}

	/// <summary>
	/// Deletes objects through the repository connector host.
	/// </summary>
	/// <param name="p">Pointer to the native content provider host.</param>
	/// <param name="callinfo">Call information.</param>
	/// <param name="ulObjVerCount">Number of object versions in <paramref name="pobjverObjVers">pobjverObjVers</paramref>.</param>
	/// <param name="pobjverObjVers">Object versions.</param>
	/// <param name="bDestroyPermanently">Whether the objects are destroyed permanently.</param>
	/// <param name="bCancellable">Whether the operation can be cancelled.</param>
	/// <param name="arrExtObjectInfos">Receives the resulting object infos.</param>
	/// <param name="error">Managed error object. May be cleared (Clear-method) and used to retrieve error information.</param>
	internal unsafe static void DeleteObjects(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bDestroyPermanently, [MarshalAs(UnmanagedType.U1)] bool bCancellable, ExtArray_ExtObjectInfo* arrExtObjectInfos, CManagedError* error)
	{
		Exception ex;
		IEnumerable<ExtObjectInfo> resultInfos = null;
		ex = null;
		try
		{
			CyviRel.ExternalConnectorHost.CallContext callContext;
			CallInformation callInfo;
			// The native input is converted inside the try, so a conversion failure is reported
			// through error like a failure of the connector call.
			ObjVerCollection tmpObjVers = ConvertFromNative(ulObjVerCount, pobjverObjVers);
			callInfo = ConvertFromNative(callinfo);
			callContext = GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).CreateCallContext(callInfo);
			resultInfos = null;
			ex = null;
			// The connector reports its failure through ex instead of throwing.
			GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).DeleteObjects(callContext, tmpObjVers, bDestroyPermanently, bCancellable, ref resultInfos, ref ex);
			// Results are copied to native code before the error is recorded, so whatever the
			// connector returned reaches the caller even when ex is set.
			WriteExtObjectInfos(resultInfos, arrExtObjectInfos);
			if (ex != null)
			{
				StoreException(error, ex);
			}
		}
		catch (Exception caught)
		{
			// No exception leaves this method; native code learns of failures only through error.
			StoreException(error, caught);
		}
	}

	/// <summary>
	/// Undeletes objects through the repository connector host.
	/// </summary>
	/// <param name="p">Pointer to the native content provider host.</param>
	/// <param name="callinfo">Call information.</param>
	/// <param name="ulObjVerCount">Number of object versions in <paramref name="pobjverObjVers">pobjverObjVers</paramref>.</param>
	/// <param name="pobjverObjVers">Object versions.</param>
	/// <param name="bCancellable">Whether the operation can be cancelled.</param>
	/// <param name="arrExtObjectInfos">Receives the resulting object infos.</param>
	/// <param name="error">Managed error object. May be cleared (Clear-method) and used to retrieve error information.</param>
	internal unsafe static void UndeleteObjects(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bCancellable, ExtArray_ExtObjectInfo* arrExtObjectInfos, CManagedError* error)
	{
		Exception ex;
		IEnumerable<ExtObjectInfo> resultInfos = null;
		ex = null;
		try
		{
			CyviRel.ExternalConnectorHost.CallContext callContext;
			CallInformation callInfo;
			ObjVerCollection tmpObjVers = ConvertFromNative(ulObjVerCount, pobjverObjVers);
			callInfo = ConvertFromNative(callinfo);
			callContext = GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).CreateCallContext(callInfo);
			resultInfos = null;
			ex = null;
			GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).UndeleteObjects(callContext, tmpObjVers, bCancellable, ref resultInfos, ref ex);
			// As in DeleteObjects, results are copied before ex is recorded.
			WriteExtObjectInfos(resultInfos, arrExtObjectInfos);
			if (ex != null)
			{
				StoreException(error, ex);
			}
		}
		catch (Exception caught)
		{
			StoreException(error, caught);
		}
	}

	/// <summary>
	/// Locks objects through the repository connector host.
	/// </summary>
	/// <param name="p">Pointer to the native content provider host.</param>
	/// <param name="callinfo">Call information.</param>
	/// <param name="ulObjVerCount">Number of object versions in <paramref name="pobjverObjVers">pobjverObjVers</paramref>.</param>
	/// <param name="pobjverObjVers">Object versions.</param>
	/// <param name="bCancellable">Whether the operation can be cancelled.</param>
	/// <param name="arrLockedObjVers">Receives the locked object versions.</param>
	/// <param name="error">Managed error object. May be cleared (Clear-method) and used to retrieve error information.</param>
	internal unsafe static void LockObjects(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bCancellable, CMF_ExtArray_ObjVer* arrLockedObjVers, CManagedError* error)
	{
		Exception ex;
		ObjVerCollection lockedVersions = null;
		ex = null;
		try
		{
			CyviRel.ExternalConnectorHost.CallContext callContext;
			CallInformation callInfo;
			ObjVerCollection tmpObjVers = ConvertFromNative(ulObjVerCount, pobjverObjVers);
			callInfo = ConvertFromNative(callinfo);
			callContext = GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).CreateCallContext(callInfo);
			lockedVersions = null;
			ex = null;
			GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).LockObjects(callContext, tmpObjVers, bCancellable, ref lockedVersions, ref ex);
			// As in DeleteObjects, results are copied before ex is recorded.
			WriteObjVers(lockedVersions, arrLockedObjVers);
			if (ex != null)
			{
				StoreException(error, ex);
			}
		}
		catch (Exception caught)
		{
			StoreException(error, caught);
		}
	}

	/// <summary>
	/// Releases object locks through the repository connector host.
	/// </summary>
	/// <param name="p">Pointer to the native content provider host.</param>
	/// <param name="callinfo">Call information.</param>
	/// <param name="ulObjVerCount">Number of object versions in <paramref name="pobjverObjVers">pobjverObjVers</paramref>.</param>
	/// <param name="pobjverObjVers">Object versions.</param>
	/// <param name="bCancellable">Whether the operation can be cancelled.</param>
	/// <param name="arrReleasedObjVers">Receives the released object versions.</param>
	/// <param name="error">Managed error object. May be cleared (Clear-method) and used to retrieve error information.</param>
	internal unsafe static void ReleaseLockForObjects(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bCancellable, CMF_ExtArray_ObjVer* arrReleasedObjVers, CManagedError* error)
	{
		Exception ex;
		ObjVerCollection releasedVersions = null;
		ex = null;
		try
		{
			CyviRel.ExternalConnectorHost.CallContext callContext;
			CallInformation callInfo;
			ObjVerCollection tmpObjVers = ConvertFromNative(ulObjVerCount, pobjverObjVers);
			callInfo = ConvertFromNative(callinfo);
			callContext = GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).CreateCallContext(callInfo);
			releasedVersions = null;
			ex = null;
			GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).ReleaseLockForObjects(callContext, tmpObjVers, bCancellable, ref releasedVersions, ref ex);
			// As in DeleteObjects, results are copied before ex is recorded.
			WriteObjVers(releasedVersions, arrReleasedObjVers);
			if (ex != null)
			{
				StoreException(error, ex);
			}
		}
		catch (Exception caught)
		{
			StoreException(error, caught);
		}
	}

	/// <summary>
	/// Discards object locks through the repository connector host.
	/// </summary>
	/// <param name="p">Pointer to the native content provider host.</param>
	/// <param name="callinfo">Call information.</param>
	/// <param name="ulObjVerCount">Number of object versions in <paramref name="pobjverObjVers">pobjverObjVers</paramref>.</param>
	/// <param name="pobjverObjVers">Object versions.</param>
	/// <param name="bForce">Whether the discard is forced.</param>
	/// <param name="bCancellable">Whether the operation can be cancelled.</param>
	/// <param name="arrDiscardedObjVers">Receives the discarded object versions.</param>
	/// <param name="error">Managed error object. May be cleared (Clear-method) and used to retrieve error information.</param>
	internal unsafe static void DiscardLockForObjects(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bForce, [MarshalAs(UnmanagedType.U1)] bool bCancellable, CMF_ExtArray_ObjVer* arrDiscardedObjVers, CManagedError* error)
	{
		Exception ex;
		ObjVerCollection discardedVersions = null;
		ex = null;
		try
		{
			CyviRel.ExternalConnectorHost.CallContext callContext;
			CallInformation callInfo;
			ObjVerCollection tmpObjVers = ConvertFromNative(ulObjVerCount, pobjverObjVers);
			callInfo = ConvertFromNative(callinfo);
			callContext = GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).CreateCallContext(callInfo);
			discardedVersions = null;
			ex = null;
			GetRepositoryConnectorHost((CRepositoryConnectorHostHandle*)p).DiscardLockForObjects(callContext, tmpObjVers, bForce, bCancellable, ref discardedVersions, ref ex);
			// As in DeleteObjects, results are copied before ex is recorded.
			WriteObjVers(discardedVersions, arrDiscardedObjVers);
			if (ex != null)
			{
				StoreException(error, ex);
			}
		}
		catch (Exception caught)
		{
			StoreException(error, caught);
		}
	}

	/// <summary>
	/// Destroys CContentProviderHost wrapper.
	/// </summary>
	/// <param name="p">Pointer to the native wrapper.</param>
	internal unsafe static void DestroyContentProviderHost(CContentProviderHostWrapper* p)
	{
		Destructor((std.ContentProviderHostPtr*)p);
	}

	/// <summary>
	/// Destroys CEventReceiverHost wrapper.
	/// </summary>
	/// <param name="p">Pointer to the native wrapper.</param>
	internal unsafe static void DestroyEventReceiverHost(CEventReceiverHost* p)
	{
		Destructor((std.EventReceiverHostPtr*)p);
	}

	/// <summary>
	/// Destroys CServerApplicationHost wrapper.
	/// </summary>
	/// <param name="p">Pointer to the native wrapper.</param>
	internal unsafe static void DestroyServerApplicationHost(CServerApplicationHost* p)
	{
		Destructor((std.ServerApplicationHostPtr*)p);
	}

	/// <summary>
	/// Destroys CVaultHost wrapper.
	/// </summary>
	/// <param name="p">Pointer to the native wrapper.</param>
	internal unsafe static void DestroyVaultHost(CVaultHost* p)
	{
		Destructor((std.VaultHostPtr*)p);
	}

	/// <summary>
	/// Gets RepositoryConnectorHost.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static RepositoryConnectorHost GetRepositoryConnectorHost(CRepositoryConnectorHostHandle* p)
	{
		IntPtr handlePointer;
		// The slot holds the handle value written by AllocRepositoryConnectorHostRoot. Target is
		// null until SetRepositoryConnectorHost has run.
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		return (RepositoryConnectorHost)handle.Target;
	}

	/// <summary>
	/// Sets RepositoryConnectorHost.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static CRepositoryConnectorHostHandle* SetRepositoryConnectorHost(CRepositoryConnectorHostHandle* p, RepositoryConnectorHost t)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		// GCHandle is a struct, but Target writes into the runtime handle table. Setting it on
		// this copy therefore changes the handle the native structure holds.
		handle.Target = t;
		return p;
	}

	/// <summary>
	/// Frees gc root in native helper structure.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeRepositoryConnectorHostRoot(CRepositoryConnectorHostHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		// Each allocated handle must be freed exactly once or its target stays rooted. The slot is
		// zeroed afterwards, and casting a zero IntPtr to GCHandle throws
		// InvalidOperationException, so a later Get or Free fails instead of using a released
		// handle.
		handle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Allocates gc root in native helper structure.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static CRepositoryConnectorHostHandle* AllocRepositoryConnectorHostRoot(CRepositoryConnectorHostHandle* p)
	{
		IntPtr handlePointer;
		// A handle with no target is created first, and its value is stored in the first four
		// bytes of the native structure. SetRepositoryConnectorHost fills the target later, and
		// the handle keeps that object from being collected while native code holds the structure.
		handlePointer = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = (int)handlePointer.ToPointer();
		return p;
	}

	/// <summary>
	/// Gets FileTransferSession.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static FileTransferSession GetFileTransferSession(CFileTransferSessionHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		return (FileTransferSession)handle.Target;
	}

	/// <summary>
	/// Gets FileTransferSession.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static FileTransferSession GetFileTransferSessionTarget(CFileTransferSessionHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		return (FileTransferSession)handle.Target;
	}

	/// <summary>
	/// Sets FileTransferSession.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static CFileTransferSessionHandle* SetFileTransferSession(CFileTransferSessionHandle* p, FileTransferSession t)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Target = t;
		return p;
	}

	/// <summary>
	/// Frees gc root in native helper structure.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeFileTransferSessionRoot(CFileTransferSessionHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Allocates gc root in native helper structure.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static CFileTransferSessionHandle* AllocFileTransferSessionRoot(CFileTransferSessionHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = (int)handlePointer.ToPointer();
		return p;
	}

	/// <summary>
	/// Constructs generated wrappers for service hosts.
	/// </summary>
	/// <param name="serviceHosts">Service host wrappers.</param>
	/// <param name="arrServiceHosts">Native service hosts.</param>
	internal unsafe static void ConstructGeneratedWrappers(List<IServiceHost> serviceHosts, CServiceHost* arrServiceHosts)
	{
		BuildServiceHostHolders(serviceHosts, arrServiceHosts);
	}

	/// <summary>
	/// Gets ObjectIndexerServiceHost.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static ObjectIndexerServiceHost GetObjectIndexerServiceHost(CIndexerServiceHost* p)
	{
		IntPtr handlePointer;
		// Same handle layout and lifetime rules as the repository connector host handle.
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		return (ObjectIndexerServiceHost)handle.Target;
	}

	/// <summary>
	/// Sets ObjectIndexerServiceHost.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static CIndexerServiceHost* SetObjectIndexerServiceHost(CIndexerServiceHost* p, ObjectIndexerServiceHost t)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Target = t;
		return p;
	}

	/// <summary>
	/// Frees gc root in native helper structure.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeIndexerServiceHostRoot(CIndexerServiceHost* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Allocates gc root in native helper structure.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static CIndexerServiceHost* AllocIndexerServiceHostRoot(CIndexerServiceHost* p)
	{
		IntPtr handlePointer;
		handlePointer = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = (int)handlePointer.ToPointer();
		return p;
	}

	/// <summary>
	/// Gets native pointer from COM smart pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static ATL.NoAddRefReleaseGetMotiveErrorInfo* GetErrorInfoPointer(ATL.CComPtrGetMotiveErrorInfo* p)
	{
		// No reference is added here or in DereferenceErrorInfo; the smart pointer keeps
		// ownership.
		return (ATL.NoAddRefReleaseGetMotiveErrorInfo*)(*(int*)p);
	}

	/// <summary>
	/// Gets the address of the pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static IGetMotiveErrorInfo** GetErrorInfoAddress(ATL.CComPtrGetMotiveErrorInfo* p)
	{
		// The smart pointer's only field is at offset 0, so writing through this address replaces
		// the stored pointer without releasing the old one.
		return (IGetMotiveErrorInfo**)p;
	}

	/// <summary>
	/// Dereferences the pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static IGetMotiveErrorInfo* DereferenceErrorInfo(ATL.CComPtrGetMotiveErrorInfo* p)
	{
		return (IGetMotiveErrorInfo*)(*(int*)p);
	}

	/// <summary>
	/// Resets the pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static ATL.CComPtrBaseUnknown* ResetUnknownPointer(ATL.CComPtrBaseUnknown* p)
	{
		*(int*)p = 0;
		// No Release is called, so whatever reference the slot held is left to the caller.
		return p;
	}

	/// <summary>
	/// Tests if CComPtr equal to given ptr.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	/// <param name="pT">Pointer to compare with.</param>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool SetErrorInfoEquals(ATL.CComPtrSetMotiveErrorInfo* p, ISetMotiveErrorInfo* pT)
	{
		// Raw addresses are compared, not COM identity.
		return *(int*)p == (int)pT;
	}

	/// <summary>
	/// Tests if CComPtr not equal to given ptr.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	/// <param name="pT">Pointer to compare with.</param>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool SetErrorInfoNotEquals(ATL.CComPtrSetMotiveErrorInfo* p, ISetMotiveErrorInfo* pT)
	{
		return *(int*)p != (int)pT;
	}

	/// <summary>
	/// Gets native pointer from COM smart pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static ATL.NoAddRefReleaseSetMotiveErrorInfo* GetSetErrorInfoPointer(ATL.CComPtrSetMotiveErrorInfo* p)
	{
		return (ATL.NoAddRefReleaseSetMotiveErrorInfo*)(*(int*)p);
	}

	/// <summary>
	/// Gets the address of the pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static ISetMotiveErrorInfo** GetSetErrorInfoAddress(ATL.CComPtrSetMotiveErrorInfo* p)
	{
		return (ISetMotiveErrorInfo**)p;
	}

	/// <summary>
	/// Dereferences the pointer.
	/// </summary>
	/// <param name="p">Pointer to the smart pointer.</param>
	internal unsafe static ISetMotiveErrorInfo* DereferenceSetErrorInfo(ATL.CComPtrSetMotiveErrorInfo* p)
	{
		return (ISetMotiveErrorInfo*)(*(int*)p);
	}

	/// <summary>
	/// Gets the error object.
	/// </summary>
	/// <param name="p">Pointer to the COM object.</param>
	internal unsafe static ATL.CErrorObject* GetErrorObject(ATL.CComObjectErrorObject* p)
	{
		return (ATL.CErrorObject*)(*(int*)p);
	}

	/// <summary>
	/// Gets the c string.
	/// </summary>
	/// <param name="p">Pointer to the conversion helper.</param>
	internal unsafe static sbyte* GetAnsiString(ATL.CW2AHelper* p)
	{
		// The pointer is borrowed and stays owned by the helper until FreeAnsiString. It is null
		// if the input string was null.
		return (sbyte*)(*(int*)p);
	}

	/// <summary>
	/// Frees the converted string unless it uses the fixed buffer.
	/// </summary>
	/// <param name="p">Pointer to the conversion helper.</param>
	internal unsafe static void FreeAnsiString(ATL.CW2AHelper* p)
	{
		// The helper owns a heap buffer only when its pointer differs from the inline fixed buffer
		// at offset 4.
		sbyte* buffer;
		buffer = (sbyte*)(*(int*)p);
		if ((byte*)buffer != (byte*)p + 4)
		{
			free(buffer);
		}
	}

	/// <summary>
	/// Conversion helper constructor.
	/// </summary>
	/// <param name="p">Pointer to the conversion helper.</param>
	/// <param name="psz">Unicode string to convert.</param>
	internal unsafe static ATL.CW2AHelper* ConstructAnsiHelper(ATL.CW2AHelper* p, char* psz)
	{
		*(int*)p = (int)((byte*)p + 4);
		// The slot is pointed at the fixed buffer at offset 4 before converting, because
		// AllocateAnsiBuffer compares the current pointer with that buffer and would otherwise
		// hand an uninitialised pointer to _recalloc or free.
		ConvertToAnsi(p, psz, 3u);
		return p;
	}

	/// <summary>
	/// Converts a null terminated UNICODE string into a null terminated ANSI string.
	/// </summary>
	/// <param name="p">Pointer to the conversion helper.</param>
	/// <param name="psz">Unicode string to convert.</param>
	/// <param name="nConvertCodePage">Code page to convert to.</param>
	internal unsafe static void ConvertToAnsi(ATL.CW2AHelper* p, char* psz, uint nConvertCodePage)
	{
		// A null input yields a null result pointer and no error. An empty string still converts
		// its terminator.
		if (psz == null)
		{
			*(int*)p = 0;
			return;
		}
		int byteCount;
		int charCount;
		char* end = psz;
		if (*psz != '\0')
		{
			do
			{
				end++;
			}
			while (*end != '\0');
		}
		// The count includes the terminator, so the output is terminated too. Four bytes per
		// UTF-16 unit is the first guess: "abc" gives 4 units and 16 bytes, which fits the
		// 128-byte fixed buffer.
		charCount = (int)(end - psz) + 1;
		byteCount = charCount * 4;
		AllocateAnsiBuffer((sbyte**)p, byteCount, (sbyte*)((byte*)p + 4), 128);
		if (0 == WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, (sbyte*)(*(int*)p), byteCount, null, null))
		{
			// 122 is ERROR_INSUFFICIENT_BUFFER. Only then is the exact size asked for, with a null
			// output and zero length, and the conversion retried once.
			if (GetLastError() == 122u)
			{
				byteCount = WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, null, 0, null, null);
				AllocateAnsiBuffer((sbyte**)p, byteCount, (sbyte*)((byte*)p + 4), 128);
				if (0 != WideCharToMultiByte(nConvertCodePage, 0u, psz, charCount, (sbyte*)(*(int*)p), byteCount, null, null))
				{
					return;
				}
			}
			// Any other failure, or a failed retry, releases a heap buffer before throwing. The
			// fixed buffer inside the helper is never freed.
			sbyte* buffer;
			buffer = (sbyte*)(*(int*)p);
			if ((byte*)buffer != (byte*)p + 4)
			{
				free(buffer);
			}
			ThrowLastError();
		}
	}

	/// <summary>
	/// Sets the byte array to a given size, clearing any added bytes.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool SetByteArraySize(ATL.CByteArray* p, uint nNewSize, int nGrowBy)
	{
		// Passing -1 keeps the current grow step. Any other value replaces it before resizing.
		if (nGrowBy != -1)
		{
			*(int*)((byte*)p + 12) = nGrowBy;
		}
		uint size;
		// Size zero frees the buffer and zeroes both size and capacity, so the next growth takes
		// the first-allocation path in GrowByteArray.
		if (nNewSize == 0u)
		{
			uint buffer = (uint)(*(int*)p);
			if (buffer != 0u)
			{
				free((void*)buffer);
				*(int*)p = 0;
			}
			*(int*)((byte*)p + 4) = 0;
			*(int*)((byte*)p + 8) = 0;
		}
		else
		{
			// Within capacity nothing is allocated. Shrinking only lowers the size and leaves
			// capacity and the old bytes in place.
			if (nNewSize <= (uint)(*(int*)((byte*)p + 8)))
			{
				size = (uint)(*(int*)((byte*)p + 4));
				if (nNewSize > size)
				{
					// ZeroMemory gets the address just past the current data and the number of added
					// bytes. Going from size 10 to 16 passes buffer+10 and 6.
					ZeroMemory((int)size + *(int*)p, nNewSize - size);
				}
				*(int*)((byte*)p + 4) = (int)nNewSize;
				return true;
			}
			// On allocation failure false is returned, and size, capacity and data stay as they
			// were.
			if (!GrowByteArray(p, nNewSize))
			{
				return false;
			}
			size = (uint)(*(int*)((byte*)p + 4));
			ZeroMemory((int)size + *(int*)p, nNewSize - size);
			*(int*)((byte*)p + 4) = (int)nNewSize;
			return true;
		}
		return true;
	}

	/// <summary>
	/// Destructs the byte array.
	/// </summary>
	internal unsafe static void DestroyByteArray(ATL.CByteArray* p)
	{
		uint buffer;
		buffer = (uint)(*(int*)p);
		if (buffer != 0u)
		{
			free((void*)buffer);
		}
	}

	/// <summary>
	/// Reallocates an Ascii buffer, using the fixed buffer when it is large enough.
	/// </summary>
	/// <param name="ppBuff">Address of the Ascii allocation.</param>
	/// <param name="nLength">Allocation length.</param>
	/// <param name="pszFixedBuffer">Fixed buffer address.</param>
	/// <param name="nFixedBufferLength">Fixed buffer length.</param>
	internal unsafe static void AllocateAnsiBuffer(sbyte** ppBuff, int nLength, sbyte* pszFixedBuffer, int nFixedBufferLength)
	{
		// -2147024809 is E_INVALIDARG; it and E_OUTOFMEMORY are handed to ThrowHResult.
		if (ppBuff == null)
		{
			ThrowHResult(-2147024809);
		}
		if (nLength < 0)
		{
			ThrowHResult(-2147024809);
		}
		if (pszFixedBuffer == null)
		{
			ThrowHResult(-2147024809);
		}
		uint current;
		current = (uint)(*(int*)ppBuff);
		// Four cases. A heap block that must grow is reallocated and keeps its contents. A heap
		// block whose new length fits is freed and the fixed buffer is used again. The fixed
		// buffer that is too small is replaced by a new zeroed block, and its contents are not
		// copied. The fixed buffer that is large enough is kept.
		if ((int)current != (int)pszFixedBuffer)
		{
			if (nLength > nFixedBufferLength)
			{
				sbyte* reallocated;
				// The slot is replaced only after _recalloc succeeds, so on failure it still holds
				// the old block.
				reallocated = (sbyte*)_recalloc((void*)current, (uint)nLength, 1u);
				if (reallocated == null)
				{
					ThrowHResult(E_OUTOFMEMORY);
				}
				*(int*)ppBuff = (int)reallocated;
			}
			else
			{
				free((void*)current);
				*(int*)ppBuff = (int)pszFixedBuffer;
			}
		}
		else if (nLength > nFixedBufferLength)
		{
			*(int*)ppBuff = (int)calloc((uint)nLength, 1u);
		}
		else
		{
			*(int*)ppBuff = (int)pszFixedBuffer;
		}
		// This catches a failed calloc in the fixed-to-heap case. With a 128-byte fixed buffer, a
		// length of 129 always needs the heap.
		if (*(int*)ppBuff == 0)
		{
			ThrowHResult(E_OUTOFMEMORY);
		}
	}

	/// <summary>
	/// Grows the capacity of the byte array, keeping its data.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool GrowByteArray(ATL.CByteArray* p, uint nNewSize)
	{
		uint growBy;
		uint capacity;
		// Layout: offset 0 holds the buffer pointer, 4 the size in bytes, 8 the capacity and 12
		// the grow step. A request within capacity returns without changing anything.
		capacity = (uint)(*(int*)((byte*)p + 8));
		if (nNewSize <= capacity)
		{
			return true;
		}
		byte* newBuffer;
		uint allocSize;
		uint grownSize;
		uint needed;
		if (*(int*)p == 0)
		{
			// With no buffer yet, the first allocation is the larger of the request and the grow
			// step, so a step of 64 and a request of 10 give 64 bytes.
			void* buffer;
			uint newCapacity;
			uint initialGrowBy;
			initialGrowBy = (uint)(*(int*)((byte*)p + 12));
			newCapacity = nNewSize;
			if (initialGrowBy > nNewSize)
			{
				newCapacity = initialGrowBy;
			}
			buffer = calloc(newCapacity, 1u);
			*(int*)p = (int)buffer;
			if (buffer == null)
			{
				return false;
			}
			*(int*)((byte*)p + 8) = (int)newCapacity;
			return true;
		}
		growBy = (uint)(*(int*)((byte*)p + 12));
		// A grow step of zero means growing by half the capacity, or by the whole shortfall if
		// that is more. Capacity 100 with a request of 120 gives a step of 50 and capacity 150. A
		// request of 300 gives a step of 200 and capacity 300.
		if (growBy == 0u)
		{
			growBy = capacity >> 1;
			needed = nNewSize - capacity;
			if (needed > growBy)
			{
				growBy = needed;
			}
		}
		grownSize = growBy + capacity;
		if (nNewSize < grownSize)
		{
			nNewSize = grownSize;
		}
		allocSize = nNewSize;
		// calloc zero-fills the new block, so bytes past the old size start at zero. Only the old
		// size is copied, not the old capacity.
		newBuffer = (byte*)calloc(allocSize, 1u);
		if (newBuffer == null)
		{
			return false;
		}
		uint size = (uint)(*(int*)((byte*)p + 4));
		byte* oldBuffer = (byte*)(*(int*)p);
		// Results 0 and 80 count as success. Every other result raises an MFC exception before the
		// old buffer is released.
		switch (SafeMemoryCopy(newBuffer, size, oldBuffer, size))
		{
		case 0:
		case 80:
			break;
		case 12:
			AfxThrowMemoryException();
			AfxThrowInvalidArgException();
			break;
		case 22:
		case 34:
			AfxThrowInvalidArgException();
			break;
		default:
			AfxThrowInvalidArgException();
			return true;
		}
		free((void*)(*(int*)p));
		*(int*)p = (int)newBuffer;
		*(int*)((byte*)p + 8) = (int)allocSize;
		return true;
	}

	/// <summary>
	/// Destroys CComBSTR object.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	/// <param name="flags">Deletion flags.</param>
	internal unsafe static void* DestroyBstr(ATL.CComBSTR* p, uint flags)
	{
		SysFreeString((char*)(*(int*)p));
		// Bit 0 of flags also frees the 4-byte object after its string is released.
		if ((flags & 1u) != 0u)
		{
			delete((void*)p, 4u);
		}
		return (void*)p;
	}

	/// <summary>
	/// Throws an exception after GetLastError call.
	/// </summary>
	internal static void ThrowLastError()
	{
		uint lastError = GetLastError();
		int hr;
		// Codes that are zero or already negative as int pass unchanged. Positive codes keep their
		// low 16 bits under 0x80070000, so 5 becomes 0x80070005.
		if ((int)lastError <= 0)
		{
			hr = unchecked((int)lastError);
		}
		else
		{
			hr = unchecked((int)(lastError & 65535) | -2147024896);
		}
		ThrowHResult(hr);
	}

	/// <summary>
	/// Gets ptr_base strategy.
	/// </summary>
	internal static uint GetPtrBaseStrategy()
	{
		return 3u;
	}

	/// <summary>
	/// Detaches the string from the CComBSTR.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	internal unsafe static char* DetachBstr(ATL.CComBSTR* p)
	{
		char* result;
		// The caller takes ownership of the string. The field is zeroed, so DestroyBstr then frees
		// nothing.
		result = (char*)(*(int*)p);
		*(int*)p = 0;
		return result;
	}

	/// <summary>
	/// Tests whether the string differs from the given string.
	/// </summary>
	/// <param name="str1">The String1.</param>
	/// <param name="psz2">The PSZ2.</param>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringNotEquals(ATL.CSimpleStringW* str1, char* psz2)
	{
		int result;
		// Any nonzero result from Compare counts as a difference.
		if (Compare(str1, psz2) == 0)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return (byte)result != 0;
	}

	/// <summary>
	/// Checks if the BSTR object is empty.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsBstrEmpty(ATL.CComBSTR* p, void* reserved)
	{
		// Only a null string counts as empty; an allocated zero-length BSTR returns false.
		return *(int*)p == 0;
	}

	/// <summary>
	///    Get the error's line as an int.
	/// </summary>
	/// <param name="p">Pointer to the error line data.</param>
	internal unsafe static int GetErrorLine(CManagedError.CManagedException.CErrorLineData* p)
	{
		// The line number is the int at offset 16.
		return *(int*)((byte*)p + 16);
	}

	/// <summary>
	/// Constructs new CComBSTR from unicode string.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	/// <param name="pSrc">The p source.</param>
	internal unsafe static ATL.CComBSTR* ConstructBstr(ATL.CComBSTR* p, char* pSrc)
	{
		// A null source gives a null BSTR, not an empty one.
		if (pSrc == null)
		{
			*(int*)p = 0;
		}
		else
		{
			char* bstr;
			bstr = SysAllocString(pSrc);
			*(int*)p = (int)bstr;
			// The field is stored before the check, so it is null when ThrowHResult is called with
			// E_OUTOFMEMORY.
			if (bstr == null)
			{
				ThrowHResult(E_OUTOFMEMORY);
			}
		}
		return p;
	}

	/// <summary>
	/// Copy the old string to the new string location.
	/// </summary>
	/// <param name="_Destination">The destination.</param>
	/// <param name="_DestinationSize">The destination size.</param>
	/// <param name="_Source">The source.</param>
	/// <param name="_SourceSize">The source size.</param>
	internal unsafe static int SafeMemoryCopy(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
	{
		// A zero-length copy succeeds even with null pointers.
		if (_SourceSize == 0u)
		{
			return 0;
		}
		// Errors are returned and stored in errno: 22 (EINVAL) for a null pointer and 34 (ERANGE)
		// for a destination smaller than the source.
		if (_Destination == null)
		{
			*_errno() = 22;
			_invalid_parameter_noinfo();
			return 22;
		}
		if (_Source == null)
		{
			*_errno() = 22;
			_invalid_parameter_noinfo();
			return 22;
		}
		if (_DestinationSize < _SourceSize)
		{
			*_errno() = 34;
			_invalid_parameter_noinfo();
			return 34;
		}
		// memmove keeps overlapping ranges correct.
		memmove(_Destination, _Source, _SourceSize);
		return 0;
	}

	/// <summary>
	/// Constructs an empty pointer holder.
	/// </summary>
	/// <param name="p">Pointer to the holder.</param>
	internal unsafe static ATL.CPointerHolder* ConstructEmptyHolder(ATL.CPointerHolder* p)
	{
		*(int*)p = 0;
		return p;
	}

	/// <summary>
	/// Gets the m_str of the CComBSTR class.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	internal unsafe static char* GetBstr(ATL.CComBSTR* p)
	{
		return (char*)(*(int*)p);
	}

	/// <summary>
	/// Gets the address of the m_str of the CComBSTR class.
	/// </summary>
	/// <param name="p">Pointer to the CComBSTR.</param>
	internal unsafe static char** GetBstrAddress(ATL.CComBSTR* p)
	{
		return (char**)p;
	}

	/// <summary>
	/// Frees gc root in service host handle.
	/// </summary>
	/// <param name="p">Pointer to the native handle.</param>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeServiceHostHandle(CServiceHostHandle* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Gets IntelligenceServiceHost.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IntelligenceServiceHost GetIntelligenceServiceHost(CIntelligenceServiceHost* p)
	{
		IntPtr handlePointer;
		// Same handle layout and lifetime rules as the repository connector host handle.
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		return (IntelligenceServiceHost)handle.Target;
	}

	/// <summary>
	/// Sets IntelligenceServiceHost.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static CIntelligenceServiceHost* SetIntelligenceServiceHost(CIntelligenceServiceHost* p, IntelligenceServiceHost t)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Target = t;
		return p;
	}

	/// <summary>
	/// Frees gc root in native helper structure.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeIntelligenceServiceHostRoot(CIntelligenceServiceHost* p)
	{
		IntPtr handlePointer;
		handlePointer = new IntPtr(*(int*)p);
		GCHandle handle;
		handle = (GCHandle)handlePointer;
		handle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Allocates gc root in native helper structure.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static CIntelligenceServiceHost* AllocIntelligenceServiceHostRoot(CIntelligenceServiceHost* p)
	{
		IntPtr handlePointer;
		handlePointer = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = (int)handlePointer.ToPointer();
		return p;
	}

	/// <summary>
	/// Stores Exception data to the pointer.
	/// </summary>
	internal unsafe static void StoreException(CManagedErrorScope* p, Exception ex)
	{
		Exception current = ex;
		while (current != null)
		{
			// Each exception in the InnerException chain is recorded in order, outermost first.
			AppendException((CManagedError*)p, current);
			byte[] serializedData;
			BinaryFormatter formatter;
			MemoryStream stream;
			StreamingContext context;
			Exception previous = current;
			current = current.InnerException;
			if (current == null)
			{
				// At the end of the chain, an exception serialized in another application domain
				// may be waiting in CrossDomainExceptionStorage. If it deserializes, it becomes
				// the next link and its own inner chain is walked too.
				serializedData = CrossDomainExceptionStorage.Local.Get();
				if (serializedData != null)
				{
					context = new StreamingContext(StreamingContextStates.CrossAppDomain);
					formatter = new BinaryFormatter(null, context);
					formatter.Binder = new ExceptionBinder();
					// A payload that fails to deserialize is dropped and leaves current null,
					// which ends the loop.
					try
					{
						stream = new MemoryStream(serializedData);
						current = formatter.Deserialize(stream) as Exception;
					}
					catch (Exception)
					{
					}
					if (serializedData != null)
					{
						// The slot is cleared after one read so the same payload is not appended
						// again.
						CrossDomainExceptionStorage.Local.Set(null);
					}
				}
				// If the last local exception was a SerializationException and a deserialized one
				// follows, its message is also recorded with -2146233088 (0x80131500).
				if (previous is SerializationException)
				{
					if (current != null)
					{
						AppendRecord((CManagedError*)p, -2146233088, current.Message);
					}
				}
			}
		}
	}

	/// <summary>
	/// ConnectorModule constructor.
	/// </summary>
	/// <param name="p">Pointer to the module.</param>
	internal unsafe static ATL.CConnectorModule* ConstructConnectorModule(ATL.CConnectorModule* p)
	{
		ConstructAtlModule((ATL.CAtlModule*)p);
		return p;
	}

	/// <summary>
	/// Destroys the key/value pair.
	/// </summary>
	/// <param name="p">Pointer to the key/value pair.</param>
	/// <param name="flags">Deletion flags.</param>
	internal unsafe static void* DestroyKeyValuePair(RegisterServerHelper.KeyValuePair* p, uint flags)
	{
		Destructor(p);
		// Bit 0 of flags also frees the 8-byte pair after its contents are destroyed.
		if ((flags & 1u) != 0u)
		{
			delete((void*)p, 8u);
		}
		return (void*)p;
	}

	/// <summary>
	/// Gets the application idle delay.
	/// </summary>
	/// <param name="p">Pointer to the application.</param>
	internal unsafe static uint GetIdleDelay(CWinApp* p)
	{
		// Always 5000, whatever the application state.
		return 5000u;
	}

	/// <summary>
	/// Gets the maximum number of extra idle cycles.
	/// </summary>
	/// <param name="p">Pointer to the application.</param>
	internal unsafe static void* GetIdleExtraCyclesMax(CWinApp* p)
	{
		return null;
	}

	/// <summary>
	/// Gets the number of extra idle cycles.
	/// </summary>
	/// <param name="p">Pointer to the application.</param>
	internal unsafe static uint GetIdleExtraCycles(CWinApp* p)
	{
		return 0u;
	}

	/// <summary>
	/// Gets the application state flag with value 32.
	/// </summary>
	internal unsafe static int GetStateFlag32(CWinApp* p)
	{
		// The masked bit is returned, not 0 or 1; this one gives 32 when set.
		return *(int*)((byte*)p + 172) & 32;
	}

	/// <summary>
	/// Gets the application state flag with value 16.
	/// </summary>
	internal unsafe static int GetStateFlag16(CWinApp* p)
	{
		return *(int*)((byte*)p + 172) & 16;
	}

	/// <summary>
	/// Gets the application state flag with value 8.
	/// </summary>
	internal unsafe static int GetStateFlag8(CWinApp* p)
	{
		return *(int*)((byte*)p + 172) & 8;
	}

	/// <summary>
	/// Gets the application state flag with value 4.
	/// </summary>
	internal unsafe static int GetStateFlag4(CWinApp* p)
	{
		return *(int*)((byte*)p + 172) & 4;
	}

	/// <summary>
	/// Gets the application state flag with value 2.
	/// </summary>
	internal unsafe static int GetStateFlag2(CWinApp* p)
	{
		return *(int*)((byte*)p + 172) & 2;
	}

	/// <summary>
	/// Gets the application state flag with value 1.
	/// </summary>
	internal unsafe static int GetStateFlag1(CWinApp* p)
	{
		return *(int*)((byte*)p + 172) & 1;
	}

	/// <summary>
	/// Dumps object to a CDumpContext object.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	/// <param name="dc">The dc.</param>
	internal unsafe static void Dump(CObject* p, CDumpContext* dc)
	{
	}

	/// <summary>
	/// Validates the object.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	internal unsafe static void AssertValid(CObject* p)
	{
	}

	/// <summary>
	/// Reads or writes this object from or to an archive.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	/// <param name="ar">The ar.</param>
	internal unsafe static void Serialize(CObject* p, CArchive* ar)
	{
	}

	/// <summary>
	/// Queries the interface.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	/// <param name="riid">The interface id.</param>
	/// <param name="ppvObject">Receives the interface.</param>
	internal unsafe static int QueryInterface(ATL.CRegObject* p, _GUID* riid, void** ppvObject)
	{
		// Always -2147467263 (E_NOTIMPL); ppvObject is never written.
		return -2147467263;
	}

	/// <summary>
	/// Adds a reference to the current object.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	internal unsafe static uint AddRef(ATL.CRegObject* p)
	{
		// A fixed count is returned; nothing is counted.
		return 1u;
	}

	/// <summary>
	/// Releases a reference to the current object.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	internal unsafe static uint Release(ATL.CRegObject* p)
	{
		return 0u;
	}

	/// <summary>
	/// Destroys the string map.
	/// </summary>
	/// <param name="p">Pointer to the map.</param>
	internal unsafe static void DestroyStringMap(ATL.CStringMap* p)
	{
		RemoveAllMappings(p);
	}

	/// <summary>
	/// Removes all mappings.
	/// </summary>
	/// <param name="p">Pointer to the map.</param>
	internal unsafe static void RemoveAllMappings(ATL.CStringMap* p)
	{
		uint values;
		uint keys;
		// Offset 0 holds the keys, 4 the values and 8 the count. Pointers are zeroed after
		// freeing, so a second call frees nothing twice.
		keys = (uint)(*(int*)p);
		if (keys != 0u)
		{
			free((void*)keys);
			*(int*)p = 0;
		}
		values = (uint)(*(int*)((byte*)p + 4));
		if (values != 0u)
		{
			free((void*)values);
			*(int*)((byte*)p + 4) = 0;
		}
		*(int*)((byte*)p + 8) = 0;
	}

	/// <summary>
	/// Runs the expansion vector cleanup inside the critical section.
	/// </summary>
	/// <param name="p">Pointer to the object.</param>
	internal unsafe static int ClearExpansionVector(ATL.CRegObject* p)
	{
		int result;
		ATL.CRegObject* criticalSection;
		// The critical section is at offset 16 and the vector at offset 4. ClearReplacements runs while the
		// section is held.
		criticalSection = (ATL.CRegObject*)((byte*)p + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)criticalSection);
		result = ClearReplacements((ATL.CExpansionVector*)((byte*)p + 4));
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)criticalSection);
		return result;
	}
}
