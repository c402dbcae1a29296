using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// The Win32, OLE, C runtime and MFC functions the bridge calls, over NativeHeap.
/// </summary>
internal partial class Module1
{
    private const int E_OUTOFMEMORY = -2147024882;
    private const int DISP_E_TYPEMISMATCH = -2147352571;
    private const int DISP_E_BADVARTYPE = -2147352568;
    private const int DISP_E_OVERFLOW = -2147352566;

    [ThreadStatic]
    private static uint lastError;

    [ThreadStatic]
    private static int errnoSlot;

    private static int emptyString;

    internal static uint GetLastError()
    {
        return lastError;
    }

    internal static void AfxThrowMemoryException()
    {
        throw new OutOfMemoryException();
    }

    internal static void AfxThrowOleException(int sc)
    {
        throw new COMException(null, sc);
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException();
    }

    internal static unsafe void* calloc(uint count, uint size)
    {
        ulong total = (ulong)count * size;
        if (total > uint.MaxValue)
        {
            *_errno() = 12;
            return null;
        }
        return NativeHeap.Allocate((uint)total);
    }

    /// <summary>
    /// Resizes a block; the added bytes are zero. A zero size frees the block and returns null.
    /// </summary>
    internal static unsafe void* _recalloc(void* memory, uint count, uint size)
    {
        ulong total = (ulong)count * size;
        if (total > uint.MaxValue)
        {
            *_errno() = 12;
            return null;
        }
        if (total == 0 && memory != null)
        {
            NativeHeap.Free(memory);
            return null;
        }
        return NativeHeap.Reallocate(memory, (uint)total);
    }

    internal static unsafe void free(void* memory)
    {
        NativeHeap.Free(memory);
    }

    internal static unsafe void memmove(void* destination, void* source, uint count)
    {
        byte* to = (byte*)destination;
        byte* from = (byte*)source;
        if (to < from)
        {
            for (uint i = 0; i < count; i++)
            {
                to[i] = from[i];
            }
        }
        else
        {
            for (uint i = count; i > 0; i--)
            {
                to[i - 1] = from[i - 1];
            }
        }
    }

    /// <summary>
    /// The calling thread's errno, in a native slot of its own.
    /// </summary>
    internal static unsafe int* _errno()
    {
        if (errnoSlot == 0)
        {
            errnoSlot = (int)NativeHeap.Allocate(4);
        }
        return (int*)errnoSlot;
    }

    /// <summary>
    /// The invalid-parameter handler: the bridge lets the caller return its errno code.
    /// </summary>
    internal static void _invalid_parameter_noinfo()
    {
    }

    /// <summary>
    /// Zero-fills count bytes from the given address.
    /// </summary>
    internal static unsafe void ZeroMemory(int address, uint count)
    {
        NativeHeap.Clear((byte*)address, count);
    }

    private static unsafe int StringLength(char* text)
    {
        int length = 0;
        while (text[length] != '\0')
        {
            length++;
        }
        return length;
    }

    /// <summary>
    /// Upper-cases the text in place and returns it.
    /// </summary>
    internal static unsafe char* CharUpperW(char* text)
    {
        for (char* c = text; *c != '\0'; c++)
        {
            *c = char.ToUpperInvariant(*c);
        }
        return text;
    }

    /// <summary>
    /// Converts UTF-16 to a code page (0 to 3 are the ANSI and OEM pages, here the system
    /// default). A zero output size returns the bytes needed; a short output fails with error
    /// 122 (ERROR_INSUFFICIENT_BUFFER).
    /// </summary>
    internal static unsafe int WideCharToMultiByte(uint codePage, uint flags, char* text, int length, sbyte* output, int outputSize, sbyte* defaultChar, int* usedDefaultChar)
    {
        if (text == null || outputSize < 0)
        {
            lastError = 87;
            return 0;
        }
        Encoding encoding;
        try
        {
            encoding = codePage <= 3 ? Encoding.Default : Encoding.GetEncoding((int)codePage);
        }
        catch (Exception)
        {
            lastError = 87;
            return 0;
        }
        if (length < 0)
        {
            length = StringLength(text) + 1;
        }
        int needed = encoding.GetByteCount(text, length);
        if (outputSize == 0)
        {
            return needed;
        }
        if (needed > outputSize)
        {
            lastError = 122;
            return 0;
        }
        return encoding.GetBytes(text, length, (byte*)output, outputSize);
    }

    /// <summary>
    /// Allocates a BSTR: the byte length in the 4 bytes before the text, and a terminator after it.
    /// </summary>
    private static unsafe char* AllocateBstr(char* text, int byteLength)
    {
        byte* block = (byte*)NativeHeap.Allocate((uint)byteLength + 6);
        if (block == null)
        {
            return null;
        }
        *(int*)block = byteLength;
        if (text != null)
        {
            Buffer.MemoryCopy(text, block + 4, byteLength, byteLength);
        }
        return (char*)(block + 4);
    }

    /// <summary>
    /// A BSTR copy of a managed string; null gives 0.
    /// </summary>
    private static unsafe int ToBstr(string value)
    {
        if (value == null)
        {
            return 0;
        }
        fixed (char* text = value)
        {
            return (int)AllocateBstr(text, value.Length * 2);
        }
    }

    internal static unsafe char* SysAllocString(char* text)
    {
        if (text == null)
        {
            return null;
        }
        return AllocateBstr(text, StringLength(text) * 2);
    }

    internal static unsafe void SysFreeString(char* bstr)
    {
        if (bstr != null)
        {
            NativeHeap.Free((byte*)bstr - 4);
        }
    }

    internal static unsafe void SysFreeString(uint bstr)
    {
        SysFreeString((char*)bstr);
    }

    /// <summary>
    /// Variants here hold numbers, booleans, dates, errors and BSTRs; other types give
    /// DISP_E_BADVARTYPE.
    /// </summary>
    private static bool IsSupportedVariantType(ushort vt)
    {
        return vt <= 8 || vt == 10 || vt == 11 || (vt >= 16 && vt <= 23);
    }

    internal static unsafe int VariantClear(tagVARIANT* variant)
    {
        if (!IsSupportedVariantType(variant->vt))
        {
            return DISP_E_BADVARTYPE;
        }
        if (variant->vt == 8)
        {
            SysFreeString((char*)variant->bstrVal);
        }
        variant->vt = 0;
        variant->llVal = 0;
        return 0;
    }

    internal static unsafe int VariantCopy(tagVARIANT* destination, tagVARIANT* source)
    {
        if (destination == source)
        {
            return 0;
        }
        if (!IsSupportedVariantType(source->vt))
        {
            return DISP_E_BADVARTYPE;
        }
        int hr = VariantClear(destination);
        if (hr < 0)
        {
            return hr;
        }
        *destination = *source;
        if (source->vt == 8 && source->bstrVal != 0)
        {
            char* copy = AllocateBstr((char*)source->bstrVal, ((int*)source->bstrVal)[-1]);
            if (copy == null)
            {
                destination->vt = 0;
                return E_OUTOFMEMORY;
            }
            destination->bstrVal = (int)copy;
        }
        return 0;
    }

    /// <summary>
    /// Converts between the supported types with the invariant culture; destination may be the
    /// source. A boolean is -1 (true) or 0 as a number, and as text too unless flags has
    /// VARIANT_ALPHABOOL (2); a date converts to and from text as a date.
    /// </summary>
    internal static unsafe int VariantChangeType(tagVARIANT* destination, tagVARIANT* source, ushort flags, ushort vt)
    {
        if (!IsSupportedVariantType(source->vt) || !IsSupportedVariantType(vt))
        {
            return DISP_E_BADVARTYPE;
        }
        object value;
        switch (source->vt)
        {
            case 0: value = vt == 8 ? (object)string.Empty : 0; break;
            case 1: value = null; break;
            case 2: value = (short)source->lVal; break;
            case 3: case 10: case 22: value = source->lVal; break;
            case 4: value = *(float*)&source->lVal; break;
            case 5: value = source->dblVal; break;
            case 7: value = vt == 8 ? (object)DateTime.FromOADate(source->dblVal) : source->dblVal; break;
            case 6: value = source->llVal / 10000m; break;
            case 8: value = source->bstrVal != 0 ? new string((char*)source->bstrVal) : string.Empty; break;
            case 11: value = (short)source->lVal != 0; break;
            case 16: value = (sbyte)source->lVal; break;
            case 17: value = (byte)source->lVal; break;
            case 18: value = (ushort)source->lVal; break;
            case 19: case 23: value = (uint)source->lVal; break;
            case 20: value = source->llVal; break;
            default: value = (ulong)source->llVal; break;
        }
        if ((value == null) != (vt == 1) || (vt == 10) != (source->vt == 10))
        {
            return DISP_E_TYPEMISMATCH;
        }
        if (value is bool && vt != 11 && (vt != 8 || (flags & 2) == 0))
        {
            value = (bool)value ? -1 : 0;
        }
        tagVARIANT result = default(tagVARIANT);
        result.vt = vt;
        try
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            switch (vt)
            {
                case 0: case 1: break;
                case 2: result.lVal = Convert.ToInt16(value, culture); break;
                case 3: case 10: case 22: result.lVal = Convert.ToInt32(value, culture); break;
                case 4: float single = Convert.ToSingle(value, culture); result.lVal = *(int*)&single; break;
                case 5: result.dblVal = Convert.ToDouble(value, culture); break;
                case 7: result.dblVal = value is string ? Convert.ToDateTime(value, culture).ToOADate() : Convert.ToDouble(value, culture); break;
                case 6: result.llVal = decimal.ToOACurrency(Convert.ToDecimal(value, culture)); break;
                case 8:
                    result.bstrVal = ToBstr(Convert.ToString(value, culture));
                    if (result.bstrVal == 0)
                    {
                        return E_OUTOFMEMORY;
                    }
                    break;
                case 11: result.lVal = (value is string ? Convert.ToBoolean(value, culture) : Convert.ToDouble(value, culture) != 0) ? -1 : 0; break;
                case 16: result.lVal = Convert.ToSByte(value, culture); break;
                case 17: result.lVal = Convert.ToByte(value, culture); break;
                case 18: result.lVal = Convert.ToUInt16(value, culture); break;
                case 19: case 23: result.lVal = (int)Convert.ToUInt32(value, culture); break;
                case 20: result.llVal = Convert.ToInt64(value, culture); break;
                default: result.llVal = (long)Convert.ToUInt64(value, culture); break;
            }
        }
        catch (OverflowException)
        {
            return DISP_E_OVERFLOW;
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException)
        {
            return DISP_E_TYPEMISMATCH;
        }
        VariantClear(destination);
        *destination = result;
        return 0;
    }

    /// <summary>
    /// InitializeCriticalSectionEx: an unowned section with the given spin count.
    /// </summary>
    internal static unsafe int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* section, uint spinCount, uint flags)
    {
        if (section == null)
        {
            lastError = 87;
            return 0;
        }
        *section = default(_RTL_CRITICAL_SECTION);
        section->LockCount = -1;
        section->SpinCount = (int)spinCount;
        return 1;
    }

    /// <summary>
    /// Takes the section for the calling thread; the owner may enter again.
    /// </summary>
    internal static unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        int thread = Thread.CurrentThread.ManagedThreadId;
        if (Volatile.Read(ref section->OwningThread) == thread)
        {
            section->RecursionCount++;
            return;
        }
        SpinWait spin = default(SpinWait);
        while (Interlocked.CompareExchange(ref section->OwningThread, thread, 0) != 0)
        {
            spin.SpinOnce();
        }
        section->RecursionCount = 1;
    }

    internal static unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        if (--section->RecursionCount == 0)
        {
            Volatile.Write(ref section->OwningThread, 0);
        }
    }

    /// <summary>
    /// The CAtlModule constructor: no locks, no term functions and an initialized section.
    /// </summary>
    internal static unsafe void ConstructAtlModule(ATL.CAtlModule* p)
    {
        p->cbSize = sizeof(ATL.CAtlModule);
        p->m_nLockCnt = 0;
        p->m_pTermFuncs = 0;
        InitCriticalSection(&p->m_csStaticDataInitAndTypeInfo);
    }

    /// <summary>
    /// ClearReplacements: frees every key and value text, then the two arrays; returns S_OK.
    /// </summary>
    internal static unsafe int ClearReplacements(ATL.CExpansionVector* p)
    {
        for (int i = 0; i < p->m_nSize; i++)
        {
            free((void*)((int*)p->m_aKey)[i]);
            free((void*)((int*)p->m_aVal)[i]);
        }
        RemoveAllMappings((ATL.CStringMap*)p);
        return 0;
    }

    // CString: the text pointer at +0 points past a header of length (-8) and capacity (-4).

    private static unsafe int* StringHeader(int text)
    {
        return (int*)text - 2;
    }

    /// <summary>
    /// GetLength.
    /// </summary>
    internal static unsafe int GetLength(ATL.CSimpleStringW* p)
    {
        return p->m_pszData != 0 ? StringHeader(p->m_pszData)[0] : 0;
    }

    /// <summary>
    /// GetBuffer: a writable buffer of at least minLength characters, keeping the text.
    /// </summary>
    internal static unsafe char* GetBuffer(ATL.CSimpleStringW* p, int minLength)
    {
        int length = GetLength(p);
        int capacity = Math.Max(minLength, length);
        if (p->m_pszData == 0 || StringHeader(p->m_pszData)[1] < capacity)
        {
            void* block = p->m_pszData != 0 ? StringHeader(p->m_pszData) : null;
            int* header = (int*)_recalloc(block, (uint)(capacity + 1) * 2 + 8, 1);
            if (header == null)
            {
                AfxThrowMemoryException();
            }
            header[0] = length;
            header[1] = capacity;
            p->m_pszData = (int)(header + 2);
        }
        return (char*)p->m_pszData;
    }

    /// <summary>
    /// ReleaseBuffer: sets the length (-1 measures up to the terminator) and terminates the text.
    /// </summary>
    internal static unsafe void ReleaseBuffer(ATL.CSimpleStringW* p, int newLength)
    {
        if (p->m_pszData == 0)
        {
            return;
        }
        char* text = (char*)p->m_pszData;
        if (newLength == -1)
        {
            newLength = StringLength(text);
        }
        text[newLength] = '\0';
        StringHeader(p->m_pszData)[0] = newLength;
    }

    /// <summary>
    /// The text; an empty string has the shared empty text.
    /// </summary>
    internal static unsafe char* GetString(ATL.CSimpleStringW* p)
    {
        if (p->m_pszData != 0)
        {
            return (char*)p->m_pszData;
        }
        if (emptyString == 0)
        {
            emptyString = (int)NativeHeap.AllocateString(string.Empty);
        }
        return (char*)emptyString;
    }

    /// <summary>
    /// Compare: ordinal, negative when the string sorts before text.
    /// </summary>
    internal static unsafe int Compare(ATL.CStringW* p, char* text)
    {
        return Compare((ATL.CSimpleStringW*)p, text);
    }

    internal static unsafe int Compare(ATL.CSimpleStringW* p, char* text)
    {
        return CompareText(GetString(p), text);
    }

    private static unsafe int CompareText(char* left, char* right)
    {
        while (*left != '\0' && *left == *right)
        {
            left++;
            right++;
        }
        return *left - *right;
    }

    /// <summary>
    /// The CString destructor: frees the text.
    /// </summary>
    internal static unsafe void Destructor(ATL.CStringW* p)
    {
        if (p->m_pszData != 0)
        {
            free(StringHeader(p->m_pszData));
            p->m_pszData = 0;
        }
    }
}
