using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    /// <summary>
    /// Win32 kernel32 file calls, declared in the forms the callers use them.
    /// </summary>
    public static class Kernel32
    {
        private const string Dll = "kernel32.dll";

        /// <summary>
        /// Style flags of OpenFile.
        /// </summary>
        [Flags]
        public enum OpenFileStyle : uint
        {
            OF_READ = 0x00000000,
            OF_WRITE = 0x00000001,
            OF_READWRITE = 0x00000002,
        }

        /// <summary>
        /// Filled by OpenFile; OFS_MAXPATHNAME is 128.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct OFSTRUCT
        {
            public byte cBytes;
            public byte fFixedDisk;
            public ushort nErrCode;
            public ushort Reserved1;
            public ushort Reserved2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPathName;
        }

        [DllImport(Dll, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, SetLastError = true)]
        public static extern int OpenFile([MarshalAs(UnmanagedType.LPStr)] string lpFileName, out OFSTRUCT lpReOpenBuff, OpenFileStyle uStyle);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool GetFileSizeEx(int hFile, out long lpFileSize);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool ReadFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
