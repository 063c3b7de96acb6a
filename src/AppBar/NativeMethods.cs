using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Plong.AppBar
{
    /// <summary>
    /// Win32-Aufrufe für Monitore (user32) und die Shell-AppBar (shell32).
    /// </summary>
    internal static class NativeMethods
    {
        public const int ABM_NEW = 0;
        public const int ABM_REMOVE = 1;
        public const int ABM_QUERYPOS = 2;
        public const int ABM_SETPOS = 3;
        /// <summary>
        /// Notification code delivered through the registered callback message, not an ABM_
        /// command; the two are numbered separately, so the shared value 1 means nothing.
        /// </summary>
        public const int ABN_POSCHANGED = 1;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public static implicit operator Rect(RECT r)
            {
                // Win32 stores edges while WPF Rect stores a size: left 100 and right 400 give
                // width 300.
                return new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            /// <summary>
            /// Must be set to the marshalled size of this struct before calling GetMonitorInfo, or
            /// the call fails.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public MONITORINFOF dwFlags;
            /// <summary>
            /// Fixed inline buffer of 32 UTF-16 characters, so the managed layout matches the
            /// native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [Flags]
        public enum MONITORINFOF
        {
            PRIMARY = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("shell32.dll")]
        public static extern UIntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);
    }
}
