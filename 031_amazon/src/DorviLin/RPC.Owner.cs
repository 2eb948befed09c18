namespace DorviLin
{
    public partial class RPC
    {
        // 009: the first byte of an answer that carries a result message (vim.Rpc.Response) after it
        public const byte ANS_TAG_RESULTS = 0xFE;

        public RpcResponseAwaiter requestAsync(string method)
        {
            return requestAsync(method, null);
        }
    }
}
