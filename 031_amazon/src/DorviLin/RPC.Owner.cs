namespace DorviLin
{
    public partial class RPC
    {
        public RpcResponseAwaiter requestAsync(string method)
        {
            return requestAsync(method, null);
        }
    }
}
