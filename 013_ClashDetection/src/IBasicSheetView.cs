/*
 * Contract for a sheet view. It combines gesture and zoom-button handling with visibility,
 * clearing, focusing on a point or a rect, margins and a wheel-zoom mode.
 */
using UnityEngine;

public interface IBasicSheetView : IGestureHandler, IZoomButtonsHandler
{
    bool Visible { get; set; }

    void Clear();

    void FocusOnPosition(Vector2 pos, float points);

    void SetMargins(RectOffset margins);

    void FocusOnRect(Rect rect, float zoomKoeff);

    void SetWheelIsZoom(bool wheelIsZoom);
}
