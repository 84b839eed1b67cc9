using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    /// <summary>
    /// Win32 user32 window messages, declared in the forms the callers use them.
    /// </summary>
    public static class User32
    {
        private const string Dll = "user32.dll";

        /// <summary>Parent handle of the message-only windows.</summary>
        public static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport(Dll)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
    }
}
