/*
 * Declares a receiver taking request bytes and replying through a callback.
 */
using vim;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, System.Action<byte[]> answer);
    }
}
