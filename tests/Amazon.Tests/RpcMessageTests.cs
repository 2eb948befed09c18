using DorviLin;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// An RPC call travels as MsgRPC{code, marker, method, data}, its arguments as MsgArg in data.
    /// </summary>
    public class RpcMessageTests
    {
        [Fact]
        public void RpcRequestWithArgumentsRoundTrips()
        {
            var arg = new MsgArg
            {
                asUInt64 = new MsgArgUInt64 { val = 0x123456789AUL },
                asBool = new MsgArgBool { val = true },
                asString = "C:\\Projects\\Tower.vimproj",
            };
            var rpc = new MsgRPC
            {
                code = MsgRPC.Code.request,
                marker = 42,
                method = "rpcRequestLinkViewer",
                data = MsgArg.SerializeToBytes(arg),
            };

            var bytes = MsgRPC.SerializeToBytes(rpc);
            var back = MsgRPC.Deserialize(bytes);

            Assert.Equal(MsgRPC.Code.request, back.code);
            Assert.Equal(42, back.marker);
            Assert.Equal("rpcRequestLinkViewer", back.method);
            var backArg = MsgArg.Deserialize(back.data);
            Assert.Equal(0x123456789AUL, backArg.asUInt64.val);
            Assert.True(backArg.asBool.val);
            Assert.Equal("C:\\Projects\\Tower.vimproj", backArg.asString);
            Assert.Null(backArg.asInt);
        }
    }
}
