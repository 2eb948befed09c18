// New in the build: written from its callers (vim.Rpc.Response and BribeRo).
namespace vim.Rpc
{
    /// <summary>
    /// Status of an RPC reply (Response.Status, varint field 1). A reply without a status reads as Failed.
    /// </summary>
    public enum ResultStatus
    {
        Ok = 0,
        Cancel = 1,
        Error = 2,
        Failed = -1,
        Success = Ok,
        Fail = Failed,
        UserCancel = Cancel,
    }
}
