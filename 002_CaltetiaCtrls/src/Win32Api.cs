/*
 * Declares P/Invoke signatures and message constants for window messaging, system-menu editing,
 * hot keys, child-window enumeration and mutex handles; the class holds no logic of its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CaltetiaCtrls
{
    /// <summary>
    /// user32 / kernel32 の呼び出し
    /// </summary>
    public static class Win32Api
    {
        public const uint WM_COPYDATA = 0x004A;
        public const uint WM_CLOSE = 0x0010;
        public const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// Sequential layout keeps the fields in native order, so the struct can be passed by ref
        /// as WM_COPYDATA's lParam: a caller value, the byte count, then a pointer to the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public uint cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Returning false stops EnumChildWindows early; returning true continues with the next
        /// child.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Returns IntPtr.Zero on failure, and SetLastError lets Marshal.GetLastWin32Error read the
        /// reason; a non-zero handle must be released through CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr OpenMutex(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, int bRevert);

        [DllImport("user32.dll")]
        public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        [DllImport("user32.dll")]
        public static extern int RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll")]
        public static extern int UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// nMaxCount should not exceed the StringBuilder capacity; the result is the copied length
        /// without the terminator.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
