// New in the build: written from its callers (the tree model's async operations, visual operations of selections, appearance sets, the context menus, the visible-colour state updates, the texture loader).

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
        /// <summary>
        /// The AR/VR mark; documents hold none, and a viewpoint drops it when it is saved.
        /// </summary>
        Ghost,
    }

    /// <summary>
    /// The flag bits of a visible_color(s) int as constants, named as the scene's state updates
    /// use them; the values are those of VisibleColor.Bit (Marked is the selected bit).
    /// </summary>
    public static class VisibleFlagBits
    {
        public const int Transparency = (int)VisibleColor.Bit.Transparent;
        public const int Hidden = (int)VisibleColor.Bit.Hide;
        public const int Colored = (int)VisibleColor.Bit.Colored;
        public const int Marked = (int)VisibleColor.Bit.Selected;
        public const int Required = (int)VisibleColor.Bit.Required;
    }

    /// <summary>
    /// Outcome of preparing visual operations to be stored in a marker or an appearance set: the
    /// result, and on success the stored operations.
    /// </summary>
    public class VisualOperationsPrepareForSaveResult
    {
        public amazon.lib.ResultInfo resInfo;
        public vim.SMarker.VisualOperations visual_operations;
        /// <summary>
        /// For an appearance set, the linked search sets its operations use; null when none.
        /// </summary>
        public vim.AppearSet.Refs refs;
    }

    /// <summary>
    /// The compressed texture family the device supports, as the engine reports it
    /// (SceneBuilder_GetSupportedTextureFormat); UNKNOWN means not yet asked.
    /// </summary>
    private enum SupportedTextureFormat
    {
        UNKNOWN,
        PVRTC,
        DXT,
    }

    /// <summary>
    /// The horizon skybox of the day or of the night background (ApplyBackground, setSkyboxColor).
    /// </summary>
    public enum skyBoxColorType
    {
        DAY,
        NIGHT,
    }

    /// <summary>
    /// How a fragment's vertices are stored (Storage3Def.format of a fragment): IndexedVertices is
    /// verticesCount times three floats then the 16-bit indices, the format 0 that the exporters
    /// write; PackedVertices is the packed form.
    /// </summary>
    public enum EStorageFormat
    {
        IndexedVertices = 0,
        PackedVertices = 1,
    }
}
