/*
 * Checks the operations side of the bridge: that an operations handle stores and returns the
 * manager it is given and that its hooks return, and that GetCallerInfo copies a stack frame's
 * file, line, method name and signature into native string holders. Each holder in these tests is
 * a local char pointer whose address is passed as the holder, which is how the string code reads
 * holders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Intuit.FenriVex.UI.InterOpUtils;
using Xunit;

public unsafe class OperationsTests
{
    /// <summary>Reaches the protected GetCallerInfo as a native caller's subclass would.</summary>
    private class CallerInfo : OperationsManager
    {
        internal string[] Read( StackFrame frame, sbyte* oldFileName )
        {
            // The file-name holder starts with the caller's buffer so that a frame without file
            // information can be seen to reset it; the other two start empty.
            sbyte* fileName = oldFileName, functionName = null, signature = null;
            int line;
            GetCallerInfo(ref frame, (Util.NativeStringBuffer2*)&fileName, &line, (Util.NativeStringBuffer2*)&functionName, (Util.NativeStringBuffer2*)&signature);
            // A null file name stays null so the caller can tell that the holder was cleared
            // rather than emptied.
            return new[] { fileName == null ? null : new string(fileName), line.ToString(), new string(functionName), new string(signature) };
        }
    }

    [Fact]
    public void OperationsHandleHoldsTheManagerAndItsHooksReturn()
    {
        OperationsHandle* slot = (OperationsHandle*)Marshal.AllocHGlobal(IntPtr.Size);
        OperationsManager manager = new OperationsManager();
        Module1.SetOperationsManager(Module1.AllocOperationsHandle(slot), manager);

        Assert.Same(manager, Module1.GetOperationsManager(slot));
        // Passing a false condition with no message or arguments is expected to return normally.
        Module1.GetOperationsManager(slot).DBG_ASSERT_MSG(false, null, null);
        Module1.FreeOperationsHandle(slot);
        // Freeing the handle is expected to leave zero in the slot it used.
        Assert.Equal(IntPtr.Zero, *(IntPtr*)slot);
    }

    [Fact]
    public void GetCallerInfoCopiesTheFrame()
    {
        // Frame 0 with file information is this test method itself, so the expected line comes
        // from the same frame.
        StackFrame frame = new StackFrame(0, true);
        string[] info = new CallerInfo().Read(frame, null);

        Assert.Equal("OperationsTests.cs", Path.GetFileName(info[0]));
        Assert.Equal(frame.GetFileLineNumber().ToString(), info[1]);
        Assert.Equal("GetCallerInfoCopiesTheFrame", info[2]);
        // The signature has the form of a MethodBase string: return type, name and parameter list.
        Assert.Equal("Void GetCallerInfoCopiesTheFrame()", info[3]);
    }

    [Fact]
    public void GetCallerInfoResetsTheFileNameOfAFrameWithoutFileInformation()
    {
        sbyte* oldFileName;
        Module1.InitStringHolder((Util.NativeStringBuffer2*)&oldFileName, Native.Ansi("old.cs"));

        string[] info = new CallerInfo().Read(new StackFrame(0, false), oldFileName);

        Assert.Null(info[0]);
        Assert.Equal("0", info[1]);
        Assert.Equal("GetCallerInfoResetsTheFileNameOfAFrameWithoutFileInformation", info[2]);
    }
}
