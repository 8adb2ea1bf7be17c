/*
 * Owns the managed sales tax code setup wizard for a native application delegate pointer. It
 * creates the wizard in the constructor and releases it through the dispose pattern. The wizard is
 * built with this controller, which implements the proxy and user-interface delegate interfaces,
 * so the two refer to each other until disposal.
 */
using System;
using System.Runtime.InteropServices;
using Intuit.FenriVex.UI.InterOpUtils;

namespace Intuit.FenriVex.TaxCenter
{
    internal unsafe partial class SalesTaxCodeWizardController : IApplicationProxy, IUserInterfaceDelegate, IDisposable
    {
        public SalesTaxCodeWizardController( IApplicationDelegate* pApplicationDelegate )
        {
            m_pManagedCtrl = null;
            m_pApplicationDelegate = pApplicationDelegate;
            m_pManagedCtrl = new UI.SalesTaxCodeWizard.TaxCodeSetupWizard(this);
        }

        
        private void ReleaseWizard()
        {
            // The null check and reset let release run more than once: a later call finds no
            // wizard and only clears the delegate pointer again.
            if (null != m_pManagedCtrl)
            {
                m_pManagedCtrl.Dispose();
                m_pManagedCtrl = null;
            }
            m_pApplicationDelegate = null;
        }

        
        protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)] bool disposing ) 
        {
            if (disposing)
            {
                if (null != m_pManagedCtrl)
                {
                    m_pManagedCtrl.Dispose();
                    m_pManagedCtrl = null;
                }
                m_pApplicationDelegate = null;
            }
            else
            {
                ReleaseWizard();
            }
        }

        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private UI.SalesTaxCodeWizard.TaxCodeSetupWizard m_pManagedCtrl;
        private IApplicationDelegate* m_pApplicationDelegate;
    }
}
