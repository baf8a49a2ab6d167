/*
 * Wraps kernel32 calls for loading a native library, resolving its exported functions through the
 * returned handle, releasing it, setting the DLL search directory and reading INI values. A
 * resolved address is only usable between LoadLibrary and FreeLibrary on the same handle.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data.Security
{
    static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets a zero handle be followed by Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll",
             EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        public static extern int GetPrivateProfileString(
         string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

    }
}
