using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENSAVEX.Core
{
    /// <summary>
    /// user32, shlwapi and shell32 calls used by the windows and pages.
    /// </summary>
    public static class Win32
    {
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("shlwapi.dll", EntryPoint = "StrFormatByteSizeW", CharSet = CharSet.Unicode)]
        public static extern IntPtr StrFormatByteSize(long qdw, StringBuilder pszBuf, int cchBuf);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr StrFormatByteSizeW(long qdw, StringBuilder pszBuf, uint cchBuf);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Moves a file or folder to the recycle bin without asking again; the caller has asked.
        /// Errors are shown by the shell. Returns 0 when it was deleted.
        /// </summary>
        public static int DeleteFileOperation(string path)
        {
            return RecycleFile(path, (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION));
        }

        /// <summary>
        /// As DeleteFileOperation, with no progress or error dialogs, for deleting many files.
        /// </summary>
        public static int DeleteFileOperationEx(string path)
        {
            return RecycleFile(path, (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI));
        }

        private static int RecycleFile(string path, ushort flags)
        {
            SHFILEOPSTRUCT op = new SHFILEOPSTRUCT();
            op.wFunc = FO_DELETE;
            // pFrom is a list of names ended by an empty one.
            op.pFrom = path + "\0\0";
            op.fFlags = flags;
            int res = SHFileOperation(ref op);
            if (res == 0 && op.fAnyOperationsAborted)
            {
                res = -1;
            }
            return res;
        }
    }
}
