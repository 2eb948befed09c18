/*
 * Pans and zooms one UI image in response to gestures, the mouse wheel and zoom buttons. Every
 * operation reads and writes only the image's anchoredPosition, treated as its min corner, and a
 * uniform localScale. Zoom keeps the chosen point fixed and clamps the scale to 0.2..50. FitTo
 * shrinks the image to fit a rect and centres it. Fit passes FitTo the rect that
 * aux.UnityHelpers.GetScreenWithMarginsApplied5 builds from the margins last given to SetMargins.
 */
using UnityEngine;
using iGUI;

public class ImageGestureHandler5 : MonoBehaviour, IGestureHandler, IZoomButtonsHandler
{
    /// <summary>
    /// Each wheel step or zoom button multiplies or divides the scale by zoomKf, and Zoom keeps the
    /// result between minZoom and maxZoom.
    /// </summary>
    private float maxZoom = 50f;
    private float minZoom = 0.2f;
    private float zoomKf = 1.2f;
    [SerializeField] RectTransform image;
    private RectOffset lastMargins = new RectOffset();
    /// <summary>
    /// Блокировать жест mouseDown, это приведёт к блокировке других жестов
    /// Т/е если жест блокируется, то с событиями mouse работают только жесты, подключенные с SkipBlock.False
    /// </summary>
    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public event System.Action OnDoubleClick;
    public void Fit()
    {
        var rect = aux.UnityHelpers.GetScreenWithMarginsApplied5(lastMargins);
        FitTo(rect);
    }

    public void SetMargins(RectOffset margins)
    {
        // Null is stored as an empty RectOffset, so Fit always has margins to pass on.
        lastMargins = margins ?? new RectOffset();
    }

    public void FitTo(Rect rect)
    {
        var size = rect.size;
        var min = rect.min;
        // Rects under one unit wide or high are ignored, leaving scale and position unchanged.
        if (size.x < 1 || size.y < 1) return;
        float scale = 1f;
        var imgSize = image.rect.size;
        // The image is only ever shrunk; if it already fits, the scale resets to 1. Example: with
        // rect 800x600 and image 1600x600, 1.33 < 2.67, so scale = 800/1600 = 0.5 and the indent
        // below is (0, 150).
        if (imgSize.x > size.x || imgSize.y > size.y)
        {
            float imgProportions = imgSize.x / imgSize.y;
            if (size.x / size.y > imgProportions)
            {
                scale = size.y / imgSize.y;
            }
            else
            {
                scale = size.x / imgSize.x;
            }
        }

        image.localScale = new Vector3(scale, scale, scale);
        var indent = (size - GetImgSize()) * 0.5f;
        image.anchoredPosition = min + indent;
    }

    public void CheckForBetterHorisontalPosition(float xMin, float xMax)
    {
        var imgRect = GetRect();
        var delta = CheckForBetterHorisontalPosition(xMin, xMax, imgRect.xMin, imgRect.xMax);
        if (delta != 0f)
        {
            Vector2 newPosition = new Vector2(image.anchoredPosition.x + delta, image.anchoredPosition.y);
            image.anchoredPosition = newPosition;
        }
    }

    //Попытка сдвинуть картинку на полный ход (только на ход и не больше, что-б не вызывать Bounce after Zoom)
    public static float CheckForBetterHorisontalPosition(float xMin, float xMax, float currentXMin, float currentXMax)
    {
        // A positive delta means that edge lies inside the bounds. Matching signs (Mathf.Sign
        // counts 0 as positive) mean no shift; otherwise the image moves toward the gap by the
        // smaller delta. Example: bounds 0..200 and image -50..50 give 150 and -50, so the image
        // shifts +50 to 0..100.
        var deltaXMax = xMax - currentXMax;
        var deltaXMin = currentXMin - xMin;
        //предыдущее и новое положение совпадают - отсутствует пустое место перед полями документа
        if (Mathf.Sign(deltaXMax) == Mathf.Sign(deltaXMin))
        {
            return 0;
        }
        return Mathf.Sign(deltaXMax) * Mathf.Min(Mathf.Abs(deltaXMax), Mathf.Abs(deltaXMin));
    }

    public Rect GetRect()
    {
        return new Rect(GetImgPosition(), GetImgSize());
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        // value is a relative change, so 0.1 becomes a factor of 1.1.
        Zoom(center, value + 1);
        return true;
    }
    public bool Wheel(Vector2 center, float value)
    {
        // Only the sign matters; zero zooms out.
        if (value > 0)
        {
            Zoom(center, zoomKf);
        }
        else
        {
            Zoom(center, 1 / zoomKf);
        }
        return true;
    }
    public void ZoomIn()
    {
        var center = GetImgPosition() + GetImgSize() * 0.5f;
        Zoom(center, zoomKf);
    }
    public void ZoomOut()
    {
        var center = GetImgPosition() + GetImgSize() * 0.5f;
        Zoom(center, 1 / zoomKf);
    }
    private Vector2 GetImgPosition()
    {
        return image.anchoredPosition;
    }
    private Vector2 GetImgSize()
    {
        // Only the x scale is read; FitTo and Zoom keep all axes equal.
        float k = image.localScale.x;
        var imgSize = image.rect.size * k;
        return imgSize;
    }

    private void DeltaImgPosition(Vector2 delta)
    {
        var newPosition = image.anchoredPosition + delta;
        image.anchoredPosition = newPosition;
    }

    private void Zoom(Vector2 mousePosInPicCoords, float value)
    {
        //new scale
        var k = image.localScale.x * value;
        {
            // At scale 40, a factor of 1.5 would give 60, so value becomes 50/40 = 1.25 and the
            // scale lands exactly on 50.
            if (k > maxZoom)
            {
                value = maxZoom / image.localScale.x;
            }
            else if (k < minZoom)
            {
                value = minZoom / image.localScale.x;
            }
        }
        //place
        var oldMouseImgPos = mousePosInPicCoords - GetImgPosition();
        // This corner shift keeps the point fixed. Example: corner 0, point 100 and value 2 give
        // -100, and the point sits again at -100 + 2*100 = 100.
        var newMousePos = oldMouseImgPos - oldMouseImgPos * value;
        image.localScale *= value;
        DeltaImgPosition(newMousePos);
    }

    public bool Click(Vector2 mouse)
    {
        return true;
    }
    public bool DoubleClick(Vector2 mouse)
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }
        return true;
    }
    public bool Press(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        return true;
    }
    public bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
        return true;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
        return true;
    }
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        DeltaImgPosition(delta);
    }
    public void FinishDrag()
    {
    }
}
