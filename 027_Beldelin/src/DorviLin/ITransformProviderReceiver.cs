/*
 * Receives transform requests for positioning as bytes and replies through a callback.
 */
using System;
using System.Linq;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
