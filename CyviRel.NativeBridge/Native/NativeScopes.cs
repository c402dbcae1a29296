using System.Runtime.InteropServices;

// Win32, COM, ATL, MFC and C++ standard library structures the bridge reads, the native holders of
// the managed hosts, and the managed-error records, in their 32-bit layout (see NativeStructs.cs).

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

/// <summary>
/// A VARIANT: the type at +0, the value at +8 (a BSTR as a 4-byte slot).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct tagVARIANT
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(8)] public long llVal;
    [FieldOffset(8)] public int lVal;
    [FieldOffset(8)] public double dblVal;
    [FieldOffset(8)] public int bstrVal;
}

/// <summary>
/// The owner is a managed thread id (0 when free), taken by compare-and-swap.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
    [FieldOffset(0)] public int DebugInfo;
    [FieldOffset(4)] public int LockCount;
    [FieldOffset(8)] public int RecursionCount;
    [FieldOffset(12)] public int OwningThread;
    [FieldOffset(16)] public int LockSemaphore;
    [FieldOffset(20)] public int SpinCount;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct _LARGE_INTEGER
{
    [FieldOffset(0)] public long QuadPart;
    [FieldOffset(0)] public uint LowPart;
    [FieldOffset(4)] public int HighPart;
}

internal struct IUnknown
{
    public int lpVtbl;
}

internal struct IErrorInfo
{
    public int lpVtbl;
}

internal struct IGetMotiveErrorInfo
{
    public int lpVtbl;
}

internal struct ISetMotiveErrorInfo
{
    public int lpVtbl;
}

/// <summary>
/// The MFC application; its state flags are at +172.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 176)]
internal struct CWinApp
{
    [FieldOffset(172)] public int StateFlags;
}

internal struct CObject
{
    public int lpVtbl;
}

internal struct CDumpContext
{
    public int lpVtbl;
}

internal struct CArchive
{
    public int lpVtbl;
}

// Native holders of managed hosts: a GCHandle value in the first 4-byte slot.

internal struct CApplicationHostHandle
{
    public int Handle;
}

internal struct CRepositoryConnectorHostHandle
{
    public int Handle;
}

internal struct CFileTransferSessionHandle
{
    public int Handle;
}

internal struct CIndexerServiceHost
{
    public int Handle;
}

internal struct CIntelligenceServiceHost
{
    public int Handle;
}

internal struct CServiceHostHandle
{
    public int Handle;
}

internal struct CContentProviderHost
{
    public int Handle;
}

internal enum CServiceHostKind
{
    None,
    RepositoryConnector,
    Intelligence,
    ObjectIndexer
}

/// <summary>
/// One entry of the service-host array: the kind of host and the address of its native holder.
/// </summary>
internal struct CServiceHost
{
    public CServiceHostKind Kind;
    public int Holder;
}

// Host wrappers, each a shared pointer (std.*HostPtr) to a host object whose first slot is a
// GCHandle.

internal struct CContentProviderHostWrapper
{
    public std.ContentProviderHostPtr Host;
}

internal struct CEventReceiverHost
{
    public std.EventReceiverHostPtr Host;
}

internal struct CServerApplicationHost
{
    public std.ServerApplicationHostPtr Host;
}

internal struct CVaultHost
{
    public std.VaultHostPtr Host;
}

/// <summary>
/// The error records of one failed call: Exceptions is an array of Count slots (Capacity
/// allocated), each the address of a CManagedException, outermost exception first.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 12)]
internal struct CManagedError
{
    [FieldOffset(0)] public int Exceptions;
    [FieldOffset(4)] public int Count;
    [FieldOffset(8)] public int Capacity;

    /// <summary>
    /// One exception: HRESULT, BSTR texts and its stack as Lines (LineCount CErrorLineData slots).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct CManagedException
    {
        [FieldOffset(0)] public int lpVtbl;
        [FieldOffset(4)] public int HResult;
        [FieldOffset(8)] public int Message;
        [FieldOffset(12)] public int TypeName;
        [FieldOffset(16)] public int Source;
        [FieldOffset(20)] public int StackTrace;
        [FieldOffset(24)] public int Lines;
        [FieldOffset(28)] public int LineCount;

        /// <summary>
        /// One stack frame: method and file as BSTRs, column and line (+16).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 20)]
        internal struct CErrorLineData
        {
            [FieldOffset(0)] public int lpVtbl;
            [FieldOffset(4)] public int Method;
            [FieldOffset(8)] public int FileName;
            [FieldOffset(12)] public int Column;
            [FieldOffset(16)] public int Line;
        }
    }
}

internal struct CManagedErrorScope
{
    public CManagedError Error;
}

namespace ATL
{
    // CString-like holders: the text pointer at +0; the text follows a header of length (-8) and
    // capacity (-4) in characters.

    internal struct CStringW
    {
        public int m_pszData;
    }

    internal struct CSimpleStringW
    {
        public int m_pszData;
    }

    // COM smart pointers: the interface pointer at +0.

    internal struct ey
    {
        public int p;
    }

    internal struct CComPtrVault
    {
        public int p;
    }

    internal struct CComPtrErrorInfo
    {
        public int p;
    }

    internal struct hq
    {
        public int p;
    }

    internal struct CComPtrGetMotiveErrorInfo
    {
        public int p;
    }

    internal struct CComPtrSetMotiveErrorInfo
    {
        public int p;
    }

    internal struct CComPtrBaseUnknown
    {
        public int p;
    }

    internal struct CComObjectErrorObject
    {
        public int p;
    }

    internal struct CPointerHolder
    {
        public int p;
    }

    internal struct NoAddRefReleaseGetMotiveErrorInfo
    {
        public int lpVtbl;
    }

    internal struct NoAddRefReleaseSetMotiveErrorInfo
    {
        public int lpVtbl;
    }

    internal struct CErrorObject
    {
        public int lpVtbl;
    }

    internal struct CComBSTR
    {
        public int m_str;
    }

    internal struct CComVariant
    {
        public tagVARIANT Variant;
    }

    internal struct CComCriticalSection
    {
        public _RTL_CRITICAL_SECTION m_sec;
    }

    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct CComSafeDeleteCriticalSection
    {
        [FieldOffset(0)] public _RTL_CRITICAL_SECTION m_sec;
        [FieldOffset(24)] public bool m_bInitialized;
    }

    [StructLayout(LayoutKind.Explicit, Size = 132)]
    internal unsafe struct CW2AHelper
    {
        [FieldOffset(0)] public int m_psz;
        [FieldOffset(4)] public fixed sbyte m_szBuffer[128];
    }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct CByteArray
    {
        [FieldOffset(0)] public int m_pData;
        [FieldOffset(4)] public int m_nSize;
        [FieldOffset(8)] public int m_nMaxSize;
        [FieldOffset(12)] public int m_nGrowBy;
    }

    /// <summary>
    /// A simple map: Count keys and values, each array a block of 4-byte text slots.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    internal struct CStringMap
    {
        [FieldOffset(0)] public int m_aKey;
        [FieldOffset(4)] public int m_aVal;
        [FieldOffset(8)] public int m_nSize;
    }

    [StructLayout(LayoutKind.Explicit, Size = 12)]
    internal struct CExpansionVector
    {
        [FieldOffset(0)] public int m_aKey;
        [FieldOffset(4)] public int m_aVal;
        [FieldOffset(8)] public int m_nSize;
    }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct CRegObject
    {
        [FieldOffset(0)] public int lpVtbl;
        [FieldOffset(4)] public CExpansionVector m_RepMap;
        [FieldOffset(16)] public CComCriticalSection m_csMap;
    }

    [StructLayout(LayoutKind.Explicit, Size = 36)]
    internal struct CAtlModule
    {
        [FieldOffset(0)] public int cbSize;
        [FieldOffset(4)] public int m_nLockCnt;
        [FieldOffset(8)] public int m_pTermFuncs;
        [FieldOffset(12)] public CComCriticalSection m_csStaticDataInitAndTypeInfo;
    }

    internal struct CConnectorModule
    {
        public CAtlModule Module;
    }
}

namespace std
{
    // Vectors: first element, end of the elements, end of the buffer.

    internal struct av
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct co
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct cv
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct cw
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct cg
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct bu
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct cb
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct cd
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct ca
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct br
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct bp
    {
        public int First;
        public int Last;
        public int End;
    }

    internal struct bw
    {
        public int First;
        public int Last;
        public int End;
    }

    // Shared pointers: the object, and a control block whose first slot counts the owners.

    internal struct ContentProviderHostPtr
    {
        public int Object;
        public int Control;
    }

    internal struct EventReceiverHostPtr
    {
        public int Object;
        public int Control;
    }

    internal struct ServerApplicationHostPtr
    {
        public int Object;
        public int Control;
    }

    internal struct VaultHostPtr
    {
        public int Object;
        public int Control;
    }
}

// Containers, each torn down as the std vector it was built as.

internal struct bb
{
    public int First;
    public int Last;
    public int End;
}

internal struct bd
{
    public int First;
    public int Last;
    public int End;
}

internal struct be
{
    public int First;
    public int Last;
    public int End;
}

internal struct bf
{
    public int First;
    public int Last;
    public int End;
}

internal struct bg
{
    public int First;
    public int Last;
    public int End;
}

internal struct bh
{
    public int First;
    public int Last;
    public int End;
}

internal struct bk
{
    public int First;
    public int Last;
    public int End;
}

internal struct bl
{
    public int First;
    public int Last;
    public int End;
}

namespace ContentPackage
{
    internal struct CPackageFeature
    {
        public int m_pszData;
    }
}

namespace RegisterServerHelper
{
    /// <summary>
    /// A registry replacement: key and value texts the pair owns.
    /// </summary>
    internal struct KeyValuePair
    {
        public int Key;
        public int Value;
    }
}

namespace CyviRelAPIExternalConnectors
{
    internal struct IVault
    {
        public int lpVtbl;
    }
}
