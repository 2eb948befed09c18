/*
 * Collects a system description through WMI into one static SystemInfo. The constructor sets a
 * fixed device model, OS version and UI language, then runs the memory, processor and video
 * queries in that order. Each query falls back to defaults when it throws. GetHardwareInfo creates
 * an instance only for these side effects and returns the shared static object, so every call
 * refreshes and returns the same instance.
 */
using System;
using System.Globalization;
using System.Management;
using ralveto;

namespace amazon.lib.v2 {
	/// <summary>
	/// HardwareInfo
	/// </summary>
	public class HardwareInfoWin32 {

		/// <summary>
		/// GetHardwareInfo
		/// </summary>
		public static ralveto.Utils.SystemInfo GetHardwareInfo() {
			// The instance is discarded; its constructor has already filled the static si.
			var hi = new HardwareInfoWin32(); return si;
		}

		/// <summary>
		/// QueryWin32OperatingSystem
		/// </summary>
		private static String QueryWin32OperatingSystem {
			get { return "SELECT * FROM Win32_OperatingSystem"; }
		}

			/// <summary>
			/// QueryWin32Processor
			/// </summary>
			private static String QueryWin32Processor {
				get { return "SELECT * FROM Win32_Processor"; }
			}

			/// <summary>
			/// QueryWin32_VideoController
			/// </summary>
			private static String QueryWin32_VideoController {
				get { return "SELECT * FROM Win32_VideoController"; }
			}

			/// <summary>
			/// _find
			/// </summary>
			ManagementObjectSearcher find;

			/// <summary>
			/// Initializes a new instance of the <see cref="HardwareInfoWin32"/> class.
			/// </summary>
			public HardwareInfoWin32() {

				si.device_model = "desktop";

				si.os = System.Environment.OSVersion.ToString();
				si.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

				GetMemoryInformation();

				GetProcessorInformation();

				GetVideoInformation();
			}

			/// <summary>
			/// Static initializers run before any constructor or static method, so si exists before
			/// the constructor writes to it.
			/// </summary>
			private static ralveto.Utils.SystemInfo si = new ralveto.Utils.SystemInfo();

			/// <summary>
			/// GetMemoryInformation
			/// </summary>
			private void GetMemoryInformation() {
				try {
					find = new ManagementObjectSearcher(QueryWin32OperatingSystem);
					ManagementObjectCollection.ManagementObjectEnumerator mc = find.Get().GetEnumerator();
					// With several rows, the last row's values win.
					while (mc.MoveNext()) {
						ulong TotalVisibleMemorySize = (ulong)mc.Current["TotalVisibleMemorySize"];
						// The value is in kilobytes, so dividing by 1024 gives megabytes:
						// 16,777,216 becomes "16384".
						si.system_memory = (TotalVisibleMemorySize / 1024).ToString();
						si.word_length = mc.Current["OSArchitecture"].ToString();
						si.uniqId = mc.Current["InstallDate"].ToString();
					}
				} catch {
					// Any failure, including a failed cast, resets all three fields, even those
					// already assigned.
					si.system_memory = "0"; si.word_length = "32"; si.uniqId = "undefinedGuid";
				}
			}

			/// <summary>
			/// GetProcessorInformation
			/// </summary>
			private void GetProcessorInformation() {
				try {
					find = new ManagementObjectSearcher("root\\CIMV2", QueryWin32Processor);
					ManagementObjectCollection.ManagementObjectEnumerator mc = find.Get().GetEnumerator();
					while (mc.MoveNext()) {
						// With several processors, the last name wins.
						si.processor = mc.Current["Name"].ToString();
					}
				} catch {
					si.processor = "n/a";
				}
			}

			/// <summary>
			/// GetVideoInformation
			/// </summary>
			private void GetVideoInformation() {
				int videoAdaptersCount = 0;
				try {
					find = new ManagementObjectSearcher(QueryWin32_VideoController);
					ManagementObjectCollection.ManagementObjectEnumerator mc = find.Get().GetEnumerator();
					while (mc.MoveNext()) {
						var o = mc.Current["AdapterRAM"];
						if (o != null) {
							// The value is in bytes; dividing twice by 1024 gives MiB, so
							// 2,147,483,648 becomes "2048".
							uint v = (uint)o;
							si.video_memory = (v / 1024 / 1024).ToString();
						}

						o = mc.Current["Caption"];
						if (o != null) {
							si.video_name = o.ToString();
						}

						o = mc.Current["VideoModeDescription"];
						if (o != null) {
							si.video_resolution = o.ToString();
						}

						o = mc.Current["DriverVersion"];
						if (o != null) {
							si.video_opengl = o.ToString();
						}

						videoAdaptersCount++;
					}
				} catch (Exception e) {
					Log.Write("Failed to GetVideoInformation: '" + e.Message + "'");
					si.video_memory = "0";
					si.video_name = "n/a";
					si.video_resolution = "640x480";
					si.video_opengl = "n/a";
				}

				// Zero or several adapters are logged; with several, each field holds the last
				// non-null value seen.
				if (videoAdaptersCount != 1) {
					Log.Write(string.Format("GetVideoInformation: {0} adapters found", videoAdaptersCount));
				}
			}
		}
}
