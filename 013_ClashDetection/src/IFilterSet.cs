/*
 * Contract for a filter set panel: edit, done and selection-change events, opening at a height and
 * order with a finish callback, hiding, blocking and change checks.
 */
using iGUI;
using System;
public interface IFilterSet
{
    iGUIElement container { get; }

    event Action onEdit;
    event Action onDone;
    event Action onSelectedChanged;

    void SetTextAnchor(iGUIElement elem, bool centerOnElement);

    void ClearSelected();

    void Reset();

    void ToggleTopBorder(bool enable);

    void Open(float height, int order, Action onFinish);

    void Hide();

    bool Blocked { get; set; }

    bool HasChanges();

    bool IsOpen();
}
