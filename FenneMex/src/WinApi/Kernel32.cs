using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FenneMex.WinApi
{
    /// <summary>
    /// File calls of kernel32.dll on Windows; elsewhere (Mono) the same done with System.IO.
    /// </summary>
    public static class Kernel32
    {
        private const uint MOVEFILE_REPLACE_EXISTING = 0x1;
        private const uint MOVEFILE_COPY_ALLOWED = 0x2;

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);

        [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectory(string pathName, IntPtr securityAttributes);

        /// <summary>
        /// Moves or renames the file, over an existing destination when replaceExisting is set.
        /// Throws when the move fails.
        /// </summary>
        public static void MoveFile(string existingFileName, string newFileName, bool replaceExisting)
        {
            if (IsWindows)
            {
                if (!MoveFileEx(existingFileName, newFileName, MOVEFILE_COPY_ALLOWED | (replaceExisting ? MOVEFILE_REPLACE_EXISTING : 0)))
                    throw new IOException($"Cannot move {existingFileName} to {newFileName}", Marshal.GetHRForLastWin32Error());
            }
            else if (replaceExisting && File.Exists(newFileName))
                File.Replace(existingFileName, newFileName, null);
            else
                File.Move(existingFileName, newFileName);
        }

        /// <summary>
        /// True when this call created the directory, false when it already existed.
        /// </summary>
        public static bool CreateDirectoryIfItDoesNotExist(string path)
        {
            if (IsWindows)
                return CreateDirectory(path, IntPtr.Zero);
            if (Directory.Exists(path))
                return false;
            Directory.CreateDirectory(path);
            return true;
        }
    }
}
