/// <summary>
/// Returns the current SceneBuilder handle's scene properties, or null without a handle.
/// </summary>
public static class SceneProps
{
    public static SceneBuilder.ISceneProps Instance => SceneBuilder.Handle?.scenePropsImpl;
}
