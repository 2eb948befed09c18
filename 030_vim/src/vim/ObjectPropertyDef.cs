// New in the build: written from its callers (the obsolete Props5 members in Project.Sheet4AndViewerScene.cs).
namespace vim
{
    /// <summary>
    /// Object of the old property model; only the obsolete Props5 entry points still name it.
    /// </summary>
    public class ObjectPropertyDef
    {
    }
}
