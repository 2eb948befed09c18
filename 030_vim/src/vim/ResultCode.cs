// New in the build: written from its caller (009 AppShareGUIMaster.CadLinksAndClashes.cs, SMarkerApi.result == ResultCode.OK).
namespace vim
{
    /// <summary>Values of SMarkerApi.result.</summary>
    public static class ResultCode
    {
        public const int OK = 0;
    }
}
