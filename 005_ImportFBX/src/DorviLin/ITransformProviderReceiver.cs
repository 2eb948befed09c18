/*
 * Declares a transform-request receiver that replies with bytes through a callback.
 */
using vim;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, System.Action<byte[]> answer);
    }
}
