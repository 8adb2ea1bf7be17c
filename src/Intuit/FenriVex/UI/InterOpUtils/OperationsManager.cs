/*
 * Implements the operations manager's debug-reporting calls, plus a helper that copies caller
 * details from a stack frame into native string buffers. Every DBG_ method returns at once without
 * using its arguments; they are virtual, so derived classes can override them. GetCallerInfo
 * converts the frame's file name, method name and signature to ANSI one after another. It copies
 * each into its buffer or resets that buffer, then frees the temporary memory. Dispose only runs
 * the empty virtual hook and suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Intuit.FenriVex.UI.InterOpUtils
{
    internal class OperationsManager : IOperationsManager, IDisposable
    {
        public OperationsManager( ) : base()
        {
        }

          
        /// <summary>
        /// Both the condition and any message are discarded, so nothing is checked or logged.
        /// </summary>
        public virtual void DBG_ASSERT( [MarshalAs(UnmanagedType.U1)] bool condition )
        {
            return ;
        }

          
        public virtual void DBG_ASSERT_MSG( [MarshalAs(UnmanagedType.U1)] bool condition, String message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_FATAL_ERROR_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_SEVERE_ERROR_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_ERROR_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_WARNING_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_INFO_SUMMARY_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        public virtual void DBG_INFO_DETAIL_MSG( string message, Object[] parameters )
        {
            return ;
        }

          
        /// <summary>
        /// The caller supplies all three buffers and the line pointer, and every one is written:
        /// each buffer is either filled with a zero-terminated copy or reset.
        /// </summary>
        unsafe protected virtual void GetCallerInfo( ref StackFrame targetFrame, Util.NativeStringBuffer2* sFilename, int* iFileLine, Util.NativeStringBuffer2* sFunctionName, Util.NativeStringBuffer2* sFunctionSignature )
        {
            IntPtr fileNamePtr;
            IntPtr MethodNamePtr;
            IntPtr FunctionSignaturePtr;
            sbyte* fileName;
            uint fileNameLength;
            sbyte* funcName;
            uint functionNameLength;
            sbyte* sig;
            uint signatureLength;

            // GetFileName returns null when no symbol information is available, and
            // StringToHGlobalAnsi then yields a zero pointer, which takes the reset branch.
            fileNamePtr = Marshal.StringToHGlobalAnsi(targetFrame.GetFileName());
            fileName = (sbyte*)fileNamePtr.ToPointer();
            if (null != fileName)
            {
                // The extra byte keeps the terminator, so a 10-character name yields 11 bytes
                // allocated and copied.
                fileNameLength = Module1.GetStringLength(fileName) + 1;
                Module1.AllocateBuffer(sFilename, true, fileNameLength);
                Module1.CopyMemory(*(sbyte**)sFilename, fileNameLength, fileName);
            }
            else
            {
                Module1.ResetBuffer(sFilename);
            }
            // This is freed on both branches, since FreeHGlobal ignores a zero pointer and the
            // native buffer holds its own copy.
            Marshal.FreeHGlobal(fileNamePtr);
            *iFileLine = targetFrame.GetFileLineNumber();
            MethodNamePtr = Marshal.StringToHGlobalAnsi(targetFrame.GetMethod().Name);
            funcName = (sbyte*)MethodNamePtr.ToPointer();
            if (null != funcName)
            {
                functionNameLength = Module1.GetStringLength(funcName) + 1;
                Module1.AllocateBuffer(sFunctionName, true, functionNameLength);
                Module1.CopyMemory(*(sbyte**)sFunctionName, functionNameLength, funcName);
            }
            else
            {
                    Module1.ResetBuffer(sFunctionName);
            }
            Marshal.FreeHGlobal(MethodNamePtr);
            // MethodBase.ToString gives a signature that includes the return and parameter types,
            // unlike the bare Name used above.
            FunctionSignaturePtr = Marshal.StringToHGlobalAnsi(targetFrame.GetMethod().ToString());
            sig = (sbyte*)FunctionSignaturePtr.ToPointer();
            if (null != sig)
            {
                signatureLength = Module1.GetStringLength(sig) + 1;
                Module1.AllocateBuffer(sFunctionSignature, true, signatureLength);
                Module1.CopyMemory(*(sbyte**)sFunctionSignature, signatureLength, sig);
            }
            else
            {
                  Module1.ResetBuffer(sFunctionSignature);
            }
            Marshal.FreeHGlobal(FunctionSignaturePtr);
        }

          
        /// <summary>
        /// There is nothing to release here; derived classes can override this to free their own
        /// resources.
        /// </summary>
        protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)] bool disposing ) 
        {
        }

          
        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
