/*
 * Declares ICancellable and ICadExporter, whose OnExport takes request bytes with a progress
 * interface and replies through an answer callback.
 */
using DorviLin;
using vim;
using vim.Vimexp2;
using viz.sdk;
using daltalia.sdk;
using System.Windows.Threading;
using ralveto;
using Evvirel;
using amazon.lib;

namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }

    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, System.Action<byte[]> answer, ProgressAsyncInterface progress);
    }
}
