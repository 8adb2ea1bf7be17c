using System;
using System.Windows.Forms;

namespace TaxCenterUI
{
    /// <summary>
    /// Owns the process's one Tax Center window: it opens the window with the metadata it is
    /// launched with and shows the notifications that reach it.
    /// </summary>
    internal class TaxCenterAgent
    {
        private static readonly TaxCenterAgent m_instance = new TaxCenterAgent();

        private Form m_window;
        private ListBox m_messages;

        public static TaxCenterAgent GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// Opens and shows the window, or shows the one already open, and returns its handle.
        /// </summary>
        public IntPtr LaunchUI( string metaData )
        {
            if (null == m_window || m_window.IsDisposed)
            {
                m_window = new Form();
                m_window.Text = "Tax Center";
                m_messages = new ListBox();
                m_messages.Dock = DockStyle.Fill;
                m_messages.Items.Add(metaData);
                m_window.Controls.Add(m_messages);
            }
            m_window.Show();
            return m_window.Handle;
        }

        /// <summary>
        /// Returns 1 when the open window shows the message, 0 when no Tax Center window is open.
        /// </summary>
        public int HandleNotification( string message )
        {
            if (null == m_window || m_window.IsDisposed)
            {
                return 0;
            }
            m_messages.Items.Add(message);
            return 1;
        }
    }
}
