/*
 * Declares the Windows shell call that returns a file's shell information, such as its icon, and
 * the user32 call that frees an icon handle.
 */
using System;
using System.Runtime.InteropServices;

namespace PriraTor.Connectors.Sftp.Common
{
    class Win32
    {
        //
        // API definition universe
        //
        #region Win32 API

        internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Each icon handle returned by SHGetFileInfo has to be released with DestroyIcon.
        /// </summary>
        [DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
        internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
        #endregion
    }
}
