/*
 * Reports free physical memory through the Win32 GlobalMemoryStatusEx call; RouterServer uses the
 * figure to reject frames whose declared length is larger.
 */
using System.Runtime.InteropServices;

namespace DorviLin
{
    public static class DeviceInfo
    {
        private const long MAX_MEM = 68719476736L;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct MEMORYSTATUSEX {
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong dwTotalPhys;
			public ulong dwAvailPhys;
			public ulong dwTotalPageFile;
			public ulong dwAvailPageFile;
			public ulong dwTotalVirtual;
			public ulong dwAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("Kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
		public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

		public static long GetAvailMem() {
			try {
				var status = new MEMORYSTATUSEX();
				// The API needs dwLength to hold the structure size before the call.
				status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
				if (GlobalMemoryStatusEx(ref status)) {
					return (long)status.dwAvailPhys;
				}
			}
			catch { }

			// This is the fallback when the call returns false or throws, such as where
			// Kernel32.dll cannot be loaded.
			return MAX_MEM;
		}

    }
}
