// New in the build: written from its callers (ProjectMemberContextMenuController reads the mouse buttons by name).
namespace clashes
{
    /// <summary>
    /// Mouse button indices as Input.GetMouseButtonDown takes them: 0 left, 1 right, 2 middle.
    /// </summary>
    public enum MouseButton
    {
        left = 0,
        right = 1,
        middle = 2,
    }
}
