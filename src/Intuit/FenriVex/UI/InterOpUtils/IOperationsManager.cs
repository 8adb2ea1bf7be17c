using System;
using System.Runtime.InteropServices;

namespace Intuit.FenriVex.UI.InterOpUtils
{
    /// <summary>
    /// The native-facing operations interface: the diagnostic hooks that native code calls
    /// through an operations handle.
    /// </summary>
    internal interface IOperationsManager
    {
        void DBG_ASSERT( [MarshalAs(UnmanagedType.U1)] bool condition );

        void DBG_ASSERT_MSG( [MarshalAs(UnmanagedType.U1)] bool condition, String message, Object[] parameters );

        void DBG_FATAL_ERROR_MSG( string message, Object[] parameters );

        void DBG_SEVERE_ERROR_MSG( string message, Object[] parameters );

        void DBG_ERROR_MSG( string message, Object[] parameters );

        void DBG_WARNING_MSG( string message, Object[] parameters );

        void DBG_INFO_SUMMARY_MSG( string message, Object[] parameters );

        void DBG_INFO_DETAIL_MSG( string message, Object[] parameters );
    }
}
