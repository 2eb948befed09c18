/*
 * Declares one native function that takes a Unicode path, returns an IntPtr through an out
 * parameter, and takes a StringBuilder with an int count.
 */
using System;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace MellaLor
{
    public static class UnsafeNativeMethods
    {
        [DllImport("FaroReader.dll", CharSet = CharSet.Unicode)]
        public static extern int getProjectInfo([In] string path, out System.IntPtr scans, System.Text.StringBuilder errorMsg, int nMaxCount);
    }
}
