/*
 * Contract for a CAD-side exporter: each handler takes a request as bytes from an AppCommon sender
 * and replies through the answer callback. OnExport also reports through a progress object, while
 * disassemble exchanges SMarkerApi values instead of bytes.
 */
using System;
using vim;
using ralveto;
using System.Windows.Threading;

namespace DorviLin
{
	public interface ICadExporter
	{
        Dispatcher dispatcher { get; }
		void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
        void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer);
        void disassemble(SMarkerApi In, Action<SMarkerApi> answer);
	}
}
