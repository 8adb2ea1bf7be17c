using System.Runtime.InteropServices;
using Intuit.FenriVex.UI.InterOpUtils;

namespace Intuit.FenriVex.TaxCenter
{
    internal unsafe partial class SalesTaxCodeWizardController
    {
        public HWND__* GetHandle()
        {
            return (HWND__*)m_pManagedCtrl.Handle.ToPointer();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HandleNotification( ref string szSchema, ref string szXMLData )
        {
            return m_pManagedCtrl.ShowMessage(szSchema + ": " + szXMLData);
        }

        /// <summary>
        /// The error is listed in the wizard's window, so the caller is not held by a dialog.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisplayError( ref string szErrorText )
        {
            return m_pManagedCtrl.ShowMessage("Error: " + szErrorText);
        }
    }
}
