/*
 * Four switchback request handlers, one each for 3d, issue, clash and 2d sources, all taking
 * request bytes from an AppCommon sender and replying through answer.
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
