/*
 * Four switchback handlers, one per source (3d, issue, clash, 2d), share one signature: the
 * sender, the byte payload, and an answer callback for the reply.
 */
using System;


namespace DorviLin
{
    public interface ISwitchbackReceiver
    {
        void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
