/*
 * An exporter that handles request bytes, reports progress and replies through a callback.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using ralveto;

namespace DorviLin
{
    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }

        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
    }
}
