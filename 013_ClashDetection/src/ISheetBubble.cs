/*
 * Contract for a sheet bubble that is positioned, scaled and hit-tested in 2D, shows a marker ID,
 * and is recycled under a parent.
 */
using UnityEngine;
public interface ISheetBubble 
{
    void SetPosition2D(Vector2 pos);
    bool IsClicked(Vector2 pos);
    void SetScale(float scale);
    void SetIsIDVisible(bool value);
    void SetMarkerID(long ID);
    Transform containerTransform { get; }
    void CallRecycle(bool changeParent);

    void EnsureParentIs(Transform targetParent);
}
