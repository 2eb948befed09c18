/*
 * Takes a direct-import request as bytes and replies through answer.
 */
using System;


namespace DorviLin
{
    public interface IDirectImportReceiver
    { 
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);   
    }
}
