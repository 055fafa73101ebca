/*
 * Finds and closes top-level windows by title through user32 calls. GetOpenWindows collects every
 * visible, titled window other than the shell window into a handle-to-title dictionary.
 * GetWindowHandle searches that snapshot for a title fragment, and CloseWindow sends WM_CLOSE to
 * the handle found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace ts_client
{
    public static class OpenWindowGetter
    {
        /// <summary>Returns a dictionary that contains the handle and title of all the open windows.</summary>
        /// <returns>A dictionary that contains the handle and title of all the open windows.</returns>
        public static IDictionary<IntPtr, string> GetOpenWindows()
        {
            IntPtr shellWindow = GetShellWindow();
            Dictionary<IntPtr, string> windows = new Dictionary<IntPtr, string>();

            EnumWindows(delegate(IntPtr hWnd, int lParam)
            {
                // Returning true tells EnumWindows to keep going, so skipping one window does not
                // stop the walk.
                if (hWnd == shellWindow) return true;
                if (!IsWindowVisible(hWnd)) return true;

                int length = GetWindowTextLength(hWnd);
                // Untitled windows are left out, so they can never be found by title.
                if (length == 0) return true;

                StringBuilder builder = new StringBuilder(length);
                // nMaxCount includes the terminating null, hence length + 1.
                GetWindowText(hWnd, builder, length + 1);

                windows[hWnd] = builder.ToString();
                return true;

            }, 0);

            return windows;
        }

        public static IntPtr GetWindowHandle(string wTitle)
        {
            IntPtr handle = IntPtr.Zero;

            foreach (KeyValuePair<IntPtr, string> window in GetOpenWindows())
            {
                IntPtr hWnd = window.Key;

                // Case-insensitive substring match. The first hit in dictionary order is returned,
                // an empty wTitle matches any window, and IntPtr.Zero means nothing matched.
                if (window.Value.ToLower().Contains(wTitle.ToLower()))
                {
                    return hWnd;
                }
            }
            return handle;
        }

        public static void CloseWindow(IntPtr handle)
        {
        	// SendMessage waits until the target window has handled WM_CLOSE, so this call blocks
        	// until then.
        	SendMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        public static void CloseWindow(String wTitle)
        {
            IntPtr handle = GetWindowHandle(wTitle);
            if (handle != IntPtr.Zero)
            {
                CloseWindow(handle);
            }
        }

        #region User32 interfaces
        
        private const uint WM_CLOSE = 0x10;

        [DllImport("USER32.DLL")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc, int lParam);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        
        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);
        #endregion
    }
}
