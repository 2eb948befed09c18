/*
 * The same mapping as SnappingSheetHandle, for a UI RectTransform and Image, without the rounding
 * or the pinning near zero.
 */
using UnityEngine;
using UnityEngine.UI;
using iGUI;

public class SnappingSheetHandle5 : MonoBehaviour
{
    [SerializeField]
    RectTransform container;

    [SerializeField]
    Image subElem;

    public void Toggle(bool selected)
    {
        subElem.enabled = selected;
    }

    public void SetPosition(Vector2 relative, Vector2 imgSize)
    {
        // ハンドルの起点を図面画像の左下から左上に変更する
        var vector                = relative * imgSize.x; 
            vector.y              = (imgSize.y - vector.y); 
        // Written as anchoredPosition, so the result is relative to the container's anchors.
        container.anchoredPosition = vector;
    }
}
