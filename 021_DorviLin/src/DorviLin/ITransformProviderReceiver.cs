/*
 * Handles a positioning-transform request, replying with bytes through answer.
 */
using System;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
