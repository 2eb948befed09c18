// New in the build: written from its callers (a clicked chat attachment handed to the embedded
// viewers, the loading popup and the image export, with the issue it belongs to).
using vim;

/// <summary>
/// An attachment comment together with the issue that holds it.
/// </summary>
public struct MarkerAttach
{
    public vim.Marker marker { get; private set; }
    public vim.Marker.AttachmentComment comment { get; private set; }

    /// <summary>
    /// No value without both the issue and the comment.
    /// </summary>
    public static MarkerAttach? TryCreate(vim.Marker marker, vim.Marker.AttachmentComment comment)
    {
        if (marker == null || comment == null)
            return null;
        return new MarkerAttach { marker = marker, comment = comment };
    }
}
