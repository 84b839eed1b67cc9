/*
 * Declares the kernel32 file functions the program calls through P/Invoke: opening (OpenFile or
 * CreateFile), file size, file pointer, read, write, flush and close. Several functions are
 * declared more than once, overloaded on the handle type (int, IntPtr or SafeFileHandle) or on a
 * signed or unsigned offset, so each caller binds the form that matches the handle it holds. Every
 * import sets SetLastError, so after a failed call Marshal.GetLastWin32Error gives the Win32 error
 * code. The enums hold a few Win32 constants under their Win32 values.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TubeInterop
{
    /// <summary>
    /// Win32 kernel32 file calls, declared in the forms the callers use them.
    /// </summary>
    public static class Kernel32
    {
        /// <summary>
        /// Shared by every import in the class, so the library name is written once.
        /// </summary>
        private const string Dll = "kernel32.dll";

        /// <summary>
        /// Style flags of OpenFile.
        /// </summary>
        [Flags]
        public enum OpenFileStyle : uint
        {
            /// <summary>
            /// OF_READ is 0, so it stands for the absence of the write bits: OF_READ | OF_WRITE
            /// equals OF_WRITE.
            /// </summary>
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
            /// <summary>
            /// With the struct's Ansi CharSet this lays out 128 single-byte characters inline,
            /// matching the native layout; the string read back ends at the first null character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPathName;
        }

        /// <summary>
        /// The returned int handle fits the int-handle overloads below. A character in the name
        /// with no ANSI equivalent throws instead of being replaced by a look-alike.
        /// </summary>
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

        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0x00000000,
            FileShareNone = None,
            Read = 0x00000001,
            ReadWrite = 0x00000003,
        }

        /// <summary>
        /// Not flags: the values are exclusive choices. CreateAlways replaces an existing file, and
        /// OpenExisting fails when the file is missing.
        /// </summary>
        public enum ECreationDisposition : uint
        {
            CreateAlways = 2,
            OpenExisting = 3,
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x00000080,
        }

        public enum MoveMethod : uint
        {
            Begin = 0,
            FileBegin = Begin,
            FILE_BEGIN = Begin,
            FileCurrent = 1,
            FILE_CURRENT = FileCurrent,
        }

        /// <summary>
        /// On failure this returns a SafeFileHandle whose IsInvalid is true, not null. The handle
        /// closes itself on Dispose and fits the SafeFileHandle overloads below.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool WriteFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// The distance is signed, so with FileCurrent a negative value moves back.
        /// </summary>
        [DllImport(Dll, SetLastError = true)]
        public static extern bool SetFilePointerEx(int hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool SetFilePointerEx(int hFile, ulong liDistanceToMove, out ulong lpNewFilePointer, MoveMethod dwMoveMethod);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool FlushFileBuffers(int hFile);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod);
    }
}
