// New in the build: written from its callers (the tree model's async operations, visual operations of selections, appearance sets, the context menus).

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Outcome of a tree model operation (HelperV5.TreeModelResult2amazonLibResult and
    /// TreeModelResult2ResultInfo map it to the library results).
    /// </summary>
    public enum TreeModelResult
    {
        OK,
        UserCancel,
        UnexpectedError,
    }

    /// <summary>
    /// What a visual operation does to the objects of its selection. Stored as an int in
    /// vim.SearchProto.VisualOperation.op; None is plain selection.
    /// </summary>
    public enum VisualOperationEnum
    {
        None,
        Hide,
        Unhide,
        Isolate,
        IsolateInTransparency,
        Transparent,
        ResetTransparency,
        Color,
        ResetColor,
        Require,
        Unrequire,
        ResetAllColor,
        ResetAllTransparency,
        ShowAll,
        UnhideAll,
        UnrequireAll,
    }
}
