/*
 * Handles a direct-import request and replies with bytes through answer.
 */
using System;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
