/*
 * Checks the reference-counted native strings that the holders point at: sharing raises the count,
 * reassigning or destroying a holder lowers it and the last reference frees the block, a
 * persistent buffer is neither counted nor freed, and a reserve keeps the characters while growing
 * the capacity. The header sits in the 8 bytes before the characters, with the capacity in its
 * last 4.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class StringHolderTests
{
    /// <summary>
    /// Reads the first two bytes of the header, the field that ReserveStringBuffer sets to 1 for a
    /// new buffer.
    /// </summary>
    private static ushort Count( sbyte* chars )
    {
        return *(ushort*)((byte*)chars - 8);
    }

    [Fact]
    public void HoldersShareCountAndFreeTheirBuffer()
    {
        sbyte* first, copy;
        Util.NativeStringBuffer2* holder = (Util.NativeStringBuffer2*)&first;
        Util.NativeStringBuffer2* other = (Util.NativeStringBuffer2*)&copy;
        Module1.InitStringHolder(holder, Native.Ansi("GST"));
        Assert.Equal("GST", new string(Module1.GetStringHolderChars(holder)));
        Assert.Equal(1, Count(first));

        // Copying from a holder shares its buffer, so both point at the same characters and the
        // count is 2.
        Module1.InitStringHolder(other, holder);
        Assert.True(copy == first);
        Assert.Equal(2, Count(first));

        // Assigning new text gives the copy a buffer of its own and drops one reference from the
        // shared one.
        Module1.AssignStringHolder(other, Native.Ansi("VAT"));
        Assert.Equal("VAT", new string(copy));
        Assert.Equal(1, Count(first));

        Module1.AssignStringHolder(other, holder);
        Module1.DestroyStringHolder(holder);
        Assert.Equal(1, Count(copy));
        // 12 bytes is the 8-byte header plus the four bytes of "GST" and its terminator; once the
        // last holder frees that block, an allocation of the same size is expected to get the same
        // address back.
        IntPtr block = new IntPtr((byte*)copy - 8);
        Marshal.FreeHGlobal(Marshal.AllocHGlobal(12));
        Module1.DestroyStringHolder(other);
        Assert.True(copy == null);
        Assert.Equal(block, Marshal.AllocHGlobal(12));
    }

    [Fact]
    public void PersistentBufferIsNeverCountedOrFreed()
    {
        sbyte* first, copy = null;
        Util.NativeStringBuffer2* holder = (Util.NativeStringBuffer2*)&first;
        Module1.InitStringHolder(holder, Native.Ansi("exempt"));
        sbyte* chars = first;
        // From here the buffer is persistent: sharing and releasing it must leave its count at 1
        // and its text unchanged, while the holder that gets new text moves to a buffer of its
        // own.
        Module1.MarkStringBufferPersistent(null, chars);

        Module1.AssignStringHolder((Util.NativeStringBuffer2*)&copy, holder);
        Module1.AssignStringHolder(holder, Native.Ansi("zero-rated"));
        Module1.DestroyStringHolder((Util.NativeStringBuffer2*)&copy);

        Assert.Equal(1, Count(chars));
        Assert.Equal("exempt", new string(chars));
        Assert.Equal("zero-rated", new string(first));
    }

    [Fact]
    public void ReserveKeepsTheCharactersAndGrowsByTheRules()
    {
        sbyte* chars;
        Module1.InitStringHolder((Util.NativeStringBuffer2*)&chars, Native.Ansi("abc"));

        // Reserving 40 from the buffer that holds "abc" keeps the three characters and sets the
        // capacity to 64.
        Assert.True(Module1.ReserveStringBuffer(null, &chars, 40));
        Assert.Equal("abc", new string(chars));
        Assert.Equal(64u, *(uint*)((byte*)chars - 4));

        // The expected values: with no buffer the capacity is elements + 1 (40 gives 41), a
        // capacity already larger is kept (5 against 20 gives 20), 40 from 20 gives 64, and 9000
        // from 4096 gives 12288.
        Assert.Equal(41u, Module1.GrowStringCapacity(null, 40, 0));
        Assert.Equal(20u, Module1.GrowStringCapacity(null, 5, 20));
        Assert.Equal(64u, Module1.GrowStringCapacity(null, 40, 20));
        Assert.Equal(12288u, Module1.GrowStringCapacity(null, 9000, 4096));
    }
}
