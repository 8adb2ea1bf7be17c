/*
 * Lets UI code reach its native host: get a window handle, send schema-tagged XML notifications,
 * and report errors.
 */
using System.Runtime.InteropServices;

namespace Intuit.FenriVex.UI.InterOpUtils
{
    public interface IUserInterfaceDelegate
    {
        unsafe HWND__* GetHandle();

        [return: MarshalAs(UnmanagedType.U1)]
        bool HandleNotification( ref string szSchema, ref string szXMLData );

        [return: MarshalAs(UnmanagedType.U1)]
        bool DisplayError( ref string szErrorText );
    }
}
