/*
 * Receives direct-import requests as bytes and replies through a callback.
 */
using System;
using System.Linq;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
