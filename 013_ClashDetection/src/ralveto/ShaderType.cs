// New in the build: written from its callers (MaterialBuilder's shader caches, SceneBuilder's material and render code).
namespace ralveto
{
    /// <summary>
    /// The shader a material is drawn with. MaterialBuilder maps each value to a shader name; the
    /// Clash*/PointCloudClash*/WriteDepth values are only kept in the common cache.
    /// </summary>
    public enum ShaderType
    {
        Default,
        Specular,
        BumpedSpecular,
        TransparecySpecular,
        AlphaTest,
        Skybox,
        SelfIluminated,
        Billboard,
        Billboard16,
        PointCloud,
        Mesh,
        PhongMesh,
        Transperant,
        ClashOpaque,
        ClashOpaque_select,
        ClashTransparent,
        ClashTransparent_select,
        PointCloudClashOpaque,
        PointCloudClashOpaque_select,
        PointCloudClashTransparent,
        PointCloudClashTransparent_select,
        WriteDepth,
    }
}
