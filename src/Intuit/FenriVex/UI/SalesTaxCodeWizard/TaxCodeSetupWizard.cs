using System.Windows.Forms;
using Intuit.FenriVex.UI.InterOpUtils;

namespace Intuit.FenriVex.UI.SalesTaxCodeWizard
{
    /// <summary>
    /// The sales tax code setup wizard's window; it lists the notifications and errors that its
    /// application proxy hands it.
    /// </summary>
    internal class TaxCodeSetupWizard : Form
    {
        public TaxCodeSetupWizard( IApplicationProxy applicationProxy )
        {
            m_applicationProxy = applicationProxy;
            Text = "Sales Tax Code Setup";
            m_messages = new ListBox();
            m_messages.Dock = DockStyle.Fill;
            Controls.Add(m_messages);
        }

        /// <summary>
        /// Adds the text to the window's list; false once the window is disposed.
        /// </summary>
        public bool ShowMessage( string text )
        {
            if (IsDisposed)
            {
                return false;
            }
            m_messages.Items.Add(text);
            return true;
        }

        private readonly IApplicationProxy m_applicationProxy;
        private readonly ListBox m_messages;
    }
}
