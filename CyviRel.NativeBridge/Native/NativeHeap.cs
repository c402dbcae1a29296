using System;
using System.Runtime.InteropServices;

/// <summary>
/// The heap of the native side. The bridge keeps pointers in 4-byte slots, so all native memory
/// comes from mappings in the low 2 GB of the address space (libc mmap with an address hint below
/// 2 GB); every address then fits its slot on 64-bit x86 and Arm alike. Blocks are zero-filled,
/// 8-byte aligned and kept in power-of-two size classes; freed blocks are reused by their class.
/// </summary>
internal static unsafe class NativeHeap
{
    private const int ProtReadWrite = 1 | 2;
    private const int MapPrivateAnonymous = 0x02 | 0x20;
    private const long AddressLimit = 0x80000000L;
    private const long ArenaSize = 16L << 20;
    private const int HeaderSize = 8;

    private static readonly object sync = new object();
    // Head of the free list of each size class; a free block keeps the next one in its first slot.
    private static readonly int[] freeLists = new int[32];
    private static long next;
    private static long end;
    private static long hint = 0x10000000L;

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    [DllImport("libc")]
    private static extern int munmap(IntPtr addr, UIntPtr length);

    /// <summary>
    /// Returns a zero-filled block of at least size bytes, or null when the low 2 GB are used up.
    /// </summary>
    internal static void* Allocate(uint size)
    {
        int sizeClass = 4;
        while (sizeClass < 31 && (1u << sizeClass) < size)
        {
            sizeClass++;
        }
        if ((1u << sizeClass) < size)
        {
            return null;
        }
        uint capacity = 1u << sizeClass;
        byte* block;
        lock (sync)
        {
            if (freeLists[sizeClass] != 0)
            {
                block = (byte*)freeLists[sizeClass];
                freeLists[sizeClass] = *(int*)block;
                Clear(block, capacity);
            }
            else
            {
                long needed = capacity + HeaderSize;
                if (next + needed > end)
                {
                    long length = Math.Max(ArenaSize, (needed + 0xFFFF) & ~0xFFFFL);
                    long arena = Map(length);
                    if (arena == 0)
                    {
                        return null;
                    }
                    next = arena;
                    end = arena + length;
                }
                block = (byte*)(next + HeaderSize);
                next += needed;
            }
        }
        // The header keeps the size class and the size asked for (read back by SizeOf).
        ((int*)block)[-2] = sizeClass;
        ((int*)block)[-1] = (int)size;
        return block;
    }

    /// <summary>
    /// Returns a block to its size class; a null pointer is ignored.
    /// </summary>
    internal static void Free(void* p)
    {
        if (p == null)
        {
            return;
        }
        int sizeClass = ((int*)p)[-2];
        lock (sync)
        {
            *(int*)p = freeLists[sizeClass];
            freeLists[sizeClass] = (int)p;
        }
    }

    /// <summary>
    /// The size last asked for the block.
    /// </summary>
    internal static uint SizeOf(void* p)
    {
        return (uint)((int*)p)[-1];
    }

    /// <summary>
    /// Resizes a block, keeping its bytes up to the smaller size; bytes beyond the old size read
    /// as zero. A null block is allocated; on failure null is returned and the old block stays.
    /// </summary>
    internal static void* Reallocate(void* p, uint size)
    {
        if (p == null)
        {
            return Allocate(size);
        }
        uint oldSize = SizeOf(p);
        if (size <= (1u << ((int*)p)[-2]))
        {
            if (size < oldSize)
            {
                Clear((byte*)p + size, oldSize - size);
            }
            ((int*)p)[-1] = (int)size;
            return p;
        }
        void* grown = Allocate(size);
        if (grown != null)
        {
            Buffer.MemoryCopy(p, grown, size, oldSize);
            Free(p);
        }
        return grown;
    }

    /// <summary>
    /// Copies a managed string into a null-terminated UTF-16 block; null gives a null pointer.
    /// Native structures own such strings and release them with Free.
    /// </summary>
    internal static char* AllocateString(string value)
    {
        if (value == null)
        {
            return null;
        }
        char* text = (char*)Allocate((uint)(value.Length + 1) * 2);
        if (text == null)
        {
            throw new OutOfMemoryException();
        }
        for (int i = 0; i < value.Length; i++)
        {
            text[i] = value[i];
        }
        return text;
    }

    internal static void Clear(byte* p, uint count)
    {
        uint i = 0;
        for (; i + 8 <= count; i += 8)
        {
            *(long*)(p + i) = 0;
        }
        for (; i < count; i++)
        {
            p[i] = 0;
        }
    }

    /// <summary>
    /// Maps length bytes below 2 GB, moving the hint past any range another mapping holds.
    /// </summary>
    private static long Map(long length)
    {
        while (hint + length <= AddressLimit)
        {
            IntPtr mapped = mmap(new IntPtr(hint), new UIntPtr((ulong)length), ProtReadWrite, MapPrivateAnonymous, -1, IntPtr.Zero);
            long address = mapped.ToInt64();
            if (address == -1)
            {
                return 0;
            }
            if (address + length <= AddressLimit)
            {
                hint = address + length;
                return address;
            }
            munmap(mapped, new UIntPtr((ulong)length));
            hint += length;
        }
        return 0;
    }
}
