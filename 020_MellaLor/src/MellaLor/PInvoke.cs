/*
 * Declares two native functions. Each takes a Unicode path and caller-allocated arrays for the
 * center and point count, the first also takes extents, and each returns an int.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;

namespace MellaLor
{
    public static class PInvoke
    {
        [DllImport("AlvaTecCore.dll", CharSet = CharSet.Unicode)]
        public static extern int getLASProjectInfo([In] string path, double[] center, double[] extents, UInt64[] numPoints);

        [DllImport("RCPReader.dll", CharSet = CharSet.Unicode)]
        public static extern int getProjectInfo([In] string path, double[] center, UInt64[] numPoints);
    }
}
