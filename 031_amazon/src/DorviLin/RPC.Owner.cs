namespace DorviLin
{
    public partial class RPC
    {
        /// <summary>
        /// Whether the app this rpc talks for is linked to the service.
        /// </summary>
        public bool IsConnected
        {
            get { return owner != null && owner.IsConnected; }
        }

        public RpcResponseAwaiter requestAsync(string method)
        {
            return requestAsync(method, null);
        }
    }
}
