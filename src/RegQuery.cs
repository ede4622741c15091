/*
 * Opens an HKEY_LOCAL_MACHINE subkey through advapi32, asks RegQueryInfoKey for nothing but its
 * last write time, closes the handle, and returns that FILETIME as a local DateTime. Every
 * non-zero Win32 status becomes a Win32Exception carrying that code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SysVulnCheck
{
    /// <summary>
    /// Reads what Microsoft.Win32.RegistryKey does not give: a key's last write time.
    /// </summary>
    static class RegQuery
    {
        /// <summary>
        /// The predefined root handle for HKEY_LOCAL_MACHINE; it is passed to RegOpenKeyEx and
        /// never closed.
        /// </summary>
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private const int KEY_READ = 0x20019;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(UIntPtr hKey, IntPtr lpClass, IntPtr lpcbClass, IntPtr lpReserved,
            IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, IntPtr lpcValues,
            IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// key_path is a HKEY_LOCAL_MACHINE path, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\...". A failing
        /// call throws Win32Exception with its error code.
        /// </summary>
        public static DateTime lastWriteTime(string key_path)
        {
            // Splits once at the first backslash and keeps the rest, e.g.
            // "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives "SOFTWARE\X". The hive text is not read, and a
            // path with no backslash throws IndexOutOfRangeException.
            string sub_key = key_path.Split(new char[] { '\\' }, 2)[1];

            UIntPtr key;
            int res = RegOpenKeyEx(HKEY_LOCAL_MACHINE, sub_key, 0, KEY_READ, out key);
            if (res != 0)
                throw new Win32Exception(res);

            long file_time;
            try
            {
                // Every optional output is passed as a null pointer, so only the last write time
                // is filled.
                res = RegQueryInfoKey(key, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out file_time);
            }
            finally
            {
                // Closed in finally so the handle is released even if the call throws; the status
                // is checked only afterwards.
                RegCloseKey(key);
            }
            if (res != 0)
                throw new Win32Exception(res);

            // FromFileTime converts the 100-nanosecond FILETIME count to local time.
            return DateTime.FromFileTime(file_time);
        }
    }
}
