// New in the build: written from its callers (UnityHelper, ClouderProject texture sets, the viewer's SceneBuilder).
namespace Amazon.Util
{
    /// <summary>
    /// Compressed texture format of the running viewer's GPU (UnityHelper.nativeTextureFormat):
    /// which texture set of a scene to fetch.
    /// </summary>
    public enum NativeTextureFormat
    {
        DXT,
        PVRTC,
        ETC,
        DXTTeture = DXT,
        PVRTCTeture = PVRTC,
        ETCTeture4 = ETC,
    }
}
