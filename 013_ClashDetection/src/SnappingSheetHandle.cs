/*
 * Places an iGUI handle panel over a sheet image from coordinates relative to the image, and
 * Toggle shows or hides its inner element to mark selection.
 */
using UnityEngine;
using iGUI;

public class SnappingSheetHandle : MonoBehaviour
{


    [SerializeField]
    iGUIPanel container;

    [SerializeField]
    iGUIPanel subElem;

    public void Toggle(bool selected)
    {
        subElem.enabled = selected;
    }

    public void SetPosition(Vector2 pos, Vector2 imgSize)
    {
        container.setPosition(relative2gui(pos, imgSize));
    }

    
    // ハンドルの起点を図面画像の左下から左上に変更する
    protected Vector2 relative2gui(Vector2 relative, Vector2 imgSize)
    {
        // Both axes are scaled by the image width. Relative (0.5, 0.25) on an 800x600 image gives
        // (400, 200), and the flip turns it into (400, 400).
        var v = relative * imgSize.x;
        v.y = (imgSize.y - v.y);

        // Values are rounded up, and then any result within 2 of zero is pinned to 0. For example,
        // 1.3 becomes 2 and then 0.
        v.x = Mathf.Ceil(v.x);
        v.y = Mathf.Ceil(v.y);

        //8178
        if (v.x >= -2 && v.x <= 2) { v.x = 0; }
        if (v.y >= -2 && v.y <= 2) { v.y = 0; }

        return v;
    }
}
