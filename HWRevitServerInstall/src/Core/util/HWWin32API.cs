/*
 * P/Invoke declarations and message constants used to read ini values and to find, restyle,
 * re-parent, fill in and click the setup's windows. The Unicode imports marshal strings as UTF-16.
 * HWSetupWindow.EmbedWindow uses the style constants to turn a top-level window into a
 * caption-less child.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HWRevitServerInstall.Core.util
{
    /// <summary>
    /// The user32 and kernel32 calls that read Setup.ini and CMInfo.ini and drive the setup window.
    /// </summary>
    class HWWin32API
    {
        /// <summary>
        /// The lParam string becomes the control's new text; it goes through the string overload of
        /// SendMessage.
        /// </summary>
        public const int WM_SETTEXT = 0x000C;
        public const int WM_CLOSE = 0x0010;
        /// <summary>
        /// Sets a check box's state; wParam takes BST_CHECKED or BST_UNCHECKED.
        /// </summary>
        public const int BM_SETCHECK = 0x00F1;
        public const int BM_CLICK = 0x00F5;
        public const int BST_UNCHECKED = 0;
        public const int BST_CHECKED = 1;
        /// <summary>
        /// Index for GetWindowLong/SetWindowLong that selects the window style bits.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int WS_CHILD = 0x40000000;
        public const int WS_CAPTION = 0x00C00000;
        public const int WS_THICKFRAME = 0x00040000;

        /// <summary>
        /// Callback for EnumChildWindows; returning false stops the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Returns the number of characters copied; size is the capacity of retVal in characters,
        /// and def is used when the key is missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Searches top-level windows only, so a window that has been re-parented as a child is not
        /// found.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// This overload marshals lParam as a string pointer, as WM_SETTEXT needs.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// The value is 32 bits wide, which is enough for the GWL_STYLE flags.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(IntPtr hWnd);
    }
}
