using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Gives the holder a buffer of its own with room for size bytes, the terminator included.
	/// </summary>
	internal static unsafe void AllocateBuffer(NativeStringBuffer2* holder, [MarshalAs(UnmanagedType.U1)] bool discard, uint size)
	{
		// GrowStringCapacity adds the terminator back.
		ReserveStringBuffer((NativeStringBuffer*)holder, (sbyte**)holder, size - 1u, discard);
	}

	internal static unsafe void ResetBuffer(NativeStringBuffer2* holder)
	{
		ReleaseStringHolder(holder);
	}

	/// <summary>
	/// Drops the holder's reference and leaves it empty. The buffer is freed with its last
	/// reference, and never when it is persistent.
	/// </summary>
	internal static unsafe void ReleaseStringHolder(NativeStringBuffer2* holder)
	{
		sbyte* chars = *(sbyte**)holder;
		if (HasStringBufferChars((NativeStringBuffer*)holder, chars))
		{
			if (IsStringBufferShared((NativeStringBuffer*)holder, chars))
			{
				DecrementStringRefCount((NativeStringBuffer*)holder, chars);
			}
			else
			{
				Marshal.FreeHGlobal((IntPtr)((byte*)chars - 8));
			}
		}
		*(sbyte**)holder = null;
	}

	internal static unsafe void ClearStringHolder(NativeStringBuffer2* holder)
	{
		*(sbyte**)holder = null;
	}

	/// <summary>
	/// Makes *str a buffer of its own with room for elements characters and the terminator. A
	/// shared or smaller one is replaced, its bytes kept unless discard is set, and released. The
	/// 8-byte header holds the reference count, the flags and, in its last 4 bytes, the capacity.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ReserveStringBuffer(NativeStringBuffer* buffer, sbyte** str, uint elements, [MarshalAs(UnmanagedType.U1)] bool discard)
	{
		sbyte* old = *str;
		uint capacity = HasStringBufferChars(buffer, old) ? *(uint*)((byte*)old - 4) : 0u;
		if (capacity > elements && !IsStringBufferShared(buffer, old))
		{
			return true;
		}
		uint grown = GrowStringCapacity(buffer, elements, capacity);
		byte* block = (byte*)Marshal.AllocHGlobal((int)grown + 8);
		*(uint*)block = 1u;
		*(uint*)(block + 4) = grown;
		*str = (sbyte*)(block + 8);
		if (!discard && capacity != 0u)
		{
			CopyMemory(*str, capacity, old);
		}
		ReleaseStringHolder((NativeStringBuffer2*)&old);
		return true;
	}
}
