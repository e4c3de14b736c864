/*
 * Declares P/Invoke entry points in user32 and kernel32 together with the enum and struct they
 * take; nothing here holds state. Each method binds directly to the named Win32 export, so the
 * signatures must match the native ones exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GalneNia
{
    /// <summary>
    /// The Win32 calls the add-in makes: window handling for the docked Insight viewer and the
    /// event that stops a running build.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The value passed as nCmdShow to ShowWindow.
        /// </summary>
        public const int SW_SHOW = 5;

        /// <summary>
        /// Flags lets INHERIT and PROTECT_FROM_CLOSE be combined, e.g. 1 | 2 = 3.
        /// SetHandleInformation uses the same type for both the mask and the new value.
        /// </summary>
        [Flags]
        public enum HANDLE_FLAGS : uint
        {
            None = 0,
            INHERIT = 1,
            PROTECT_FROM_CLOSE = 2
        }

        /// <summary>
        /// Sequential layout keeps the field order of the Win32 RECT. Right and Bottom are
        /// coordinates, not sizes, so Left 10 and Right 110 give a width of 100.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process(IntPtr hProcess, out bool Wow64Process);

        /// <summary>
        /// Unicode marshals the event name as UTF-16 and binds to the wide-character CreateEventW.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetHandleInformation(IntPtr hObject, HANDLE_FLAGS dwMask, HANDLE_FLAGS dwFlags);

        /// <summary>
        /// cchBuffer counts characters. The call returns 0 on failure, and when the buffer is too
        /// small it returns the length needed instead of the path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);
    }
}
