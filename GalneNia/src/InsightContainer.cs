using System;
using System.Windows.Forms;

namespace GalneNia
{
    public partial class InsightContainer : UserControl
    {
        /// <summary>
        /// Handle of the embedded window, zero when none. Its style and rectangle are saved so they
        /// can be restored on release.
        /// </summary>
        private IntPtr m_AppWin = IntPtr.Zero;
        private int m_PreviousWindowStyle;
        private NativeMethods.RECT m_PreviousRect;

        const int GWL_STYLE = -16;
        const int WS_VISIBLE = 0x10000000;

        public InsightContainer()
        {
            InitializeComponent();
        }

        public void SetApplication(IntPtr h)
        {
            // Only one window is embedded at a time, and the previous one is restored first.
            if (m_AppWin != IntPtr.Zero)
            {
                UnsetApplication();
            }

            // A zero handle only releases the current window.
            if (h == IntPtr.Zero)
            {
                return;
            }

            // SetWindowLong replaces the whole style with WS_VISIBLE alone and returns the old
            // style, which is kept for UnsetApplication.
            m_AppWin = h;

            // Save previous rect and style.
            m_PreviousWindowStyle = NativeMethods.SetWindowLong(h, GWL_STYLE, WS_VISIBLE);
            NativeMethods.GetWindowRect(h, out m_PreviousRect);

            // Reparent the window to this panel
            NativeMethods.SetParent(h, panel1.Handle);
            
            // Finally move the window into place, but use a timer that
            // will fire after MS SetParent() has already changed the window
            DelayedMoveWindow();
        }

        public void UnsetApplication()
        {
            if (m_AppWin != IntPtr.Zero)
            {
                NativeMethods.SetParent(m_AppWin, IntPtr.Zero);
                NativeMethods.SetWindowLong(m_AppWin, GWL_STYLE, m_PreviousWindowStyle);
                NativeMethods.MoveWindow(m_AppWin, m_PreviousRect.Left,
                    m_PreviousRect.Top, m_PreviousRect.Right - m_PreviousRect.Left,
                    m_PreviousRect.Bottom - m_PreviousRect.Top, true);
                m_AppWin = IntPtr.Zero;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            DelayedMoveWindow();
            base.OnResize(e);
        }

        private void DelayedMoveWindow()
         {
            // The Forms timer ticks on the UI thread after pending messages, so repeated resizes
            // collapse into one move.
            timer1.Interval = 1;        // As soon as possible
            timer1.Enabled = true;      // Start the timer
        }
      
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;     // Stop the timer
            MoveWindowNow();
        }

        private void MoveWindowNow()
        {
            if (m_AppWin != IntPtr.Zero)
            {
                NativeMethods.MoveWindow(m_AppWin, 0, 0, Width, Height, true);
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Attempt to close the other DDE server
            if (m_AppWin != IntPtr.Zero)
            {
                // WM_CLOSE is posted, not sent, so it does not wait on the other process. The
                // sleep gives that process a second to close while this thread blocks.
                uint wmclose = 0x10;       // Close dialog box or window

                NativeMethods.PostMessage(m_AppWin, wmclose, 0, 0);

                System.Threading.Thread.Sleep(1000);
                m_AppWin = IntPtr.Zero;
            }
            base.OnHandleDestroyed(e);
        }
    }
}
