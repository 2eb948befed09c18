/*
 * Stamp edit record: a new position and size, with flags saying which of them changed.
 */
using static vim.Marker;

public struct StampChanges
{
    public UnityEngine.Vector2? position;
    public float  size;
    public bool positionChanged;
    public bool sizeChanged;
}
