/*
 * Exporter contract: each handler takes the sending AppCommon and byte data and replies through
 * the answer callback; OnExport also reports progress.
 */
using System;

using System.Windows.Threading;
using vim;
using ralveto;

namespace DorviLin
{
    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer);
        void disassemble(SMarkerApi In, Action<vim.SMarkerApi> answer);
    }
}
