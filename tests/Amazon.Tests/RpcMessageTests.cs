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

        [Fact]
        public void AnswerCodeAndStringListsRoundTrip()
        {
            var list = new MsgStrings { list = new System.Collections.Generic.List<string> { "a.log", "b.log" } };
            var rpc = new MsgRPC { code = MsgRPC.Code.answer, marker = 7, method = "rpcRequestLogFiles", data = MsgStrings.SerializeToBytes(list), result = (int)RPC.Result.NotFound };
            var back = MsgRPC.Deserialize(MsgRPC.SerializeToBytes(rpc));
            Assert.Equal(MsgRPC.Code.answer, back.code);
            Assert.Equal((int)RPC.Result.NotFound, back.result);
            Assert.Equal(new[] { "a.log", "b.log" }, MsgStrings.Deserialize(back.data).list);
        }

        [Fact]
        public void ConnectMessageCarriesTheAppConfig()
        {
            var connect = new MsgConnect { config = new AppConfig { type = AppType.Viewer, major_version = 5, minor_version = 2 }, connect = true, master = true, router_id = 3 };
            var back = MsgConnect.Deserialize(MsgConnect.SerializeToBytes(connect));
            Assert.Equal(AppType.Viewer, back.config.type);
            Assert.Equal(5, back.config.major_version);
            Assert.True(back.connect);
            Assert.True(back.master);
            Assert.Equal(3, back.router_id);
        }
    }
}
