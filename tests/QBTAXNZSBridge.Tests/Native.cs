using System.Runtime.InteropServices;
using Xunit;

// The tests share the module's static state and its windows.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static unsafe class Native
{
    /// <summary>A native ANSI copy of the text, as the host passes strings.</summary>
    internal static sbyte* Ansi( string text )
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(text);
    }
}
