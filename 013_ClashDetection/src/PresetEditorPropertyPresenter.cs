/*
 * Presenter for one property row in a preset. It holds the AttribBase being shown, pushes it and
 * the edit permission into the view, and relays remove clicks and category or property changes. It
 * also implements the drag-and-drop callbacks. A drag may start only from the drag handle of an
 * editable row. While the pointer is over a row's drop area, its top or bottom border marks where
 * the dragged row would land, and a drop inside that area clears the borders and reports success.
 * Each screen test first converts the pointer with AdoptUIToScreen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using PropsHelper;
using ralveto.db;

public class PresetEditorPropertyPresenter : Presenter<PresetEditorElementProperty>, IProp, IGestureDragHandler, IDrawableCustomHeight
{
    public event Action OnRemoveBtnClicked;
    public event Action OnUserChangeCatOrProp;

    public AttribBase attrib { get; private set; }

    /// <summary>
    /// Fixed for the presenter's lifetime. It decides the remove button, drag handle, click blocker
    /// and picker buttons, and whether drags and hovers are accepted.
    /// </summary>
    private bool canBeEdited;

    public PresetEditorPropertyPresenter(AttribBase att, PresetEditorElementProperty prefab, bool canBeEdited)
        : base(prefab)
    {
        attrib = att;
        this.canBeEdited = canBeEdited;
    }

    /// <summary>
    /// Only stores the attribute; the view shows it after the next RefreshView, which reads attrib.
    /// </summary>
    public void SetAttrib(AttribBase att)
    {
        attrib = att;
    }

    /// <summary>
    /// All property rows use this fixed height, unlike preset rows, which grow with their text.
    /// </summary>
    public float height { get { return 84f; } }

    protected override void RefreshView()
    {
        View.SetProp(attrib);
        View.SetIsInteractble(canBeEdited);
    }

    protected override void SubscribeForView()
    {
        SubscribeToEvents();
        View.ToggleCanBeEdited(canBeEdited);
    }

    protected override void UnsubscribeFromView()
    {
        UnsubscribeFromEvents();
    }

    private void SubscribeToEvents()
    {
        View.OnRemoveClicked += RemoveBtn_ClickHandler;
        View.OnUserChangeCatOrProp += OnUserChangeCatOrProp_Handler;
    }

    private void UnsubscribeFromEvents()
    {
        View.OnRemoveClicked -= RemoveBtn_ClickHandler;
        View.OnUserChangeCatOrProp -= OnUserChangeCatOrProp_Handler;
    }

    private void RemoveBtn_ClickHandler()
    {
        OnRemoveBtnClicked?.Invoke();
    }

    public void HideDropBorders()
    {
        if (IsViewExist)
        {
            View.botBorder.SetActive(false);
            View.topBorder.SetActive(false);
        }
    }

    private void OnUserChangeCatOrProp_Handler()
    {
        OnUserChangeCatOrProp?.Invoke();
    }

    public void SetActiveTopArea(bool value)
    {
        View.topBorder.SetActive(value);
    }

    public void SetActiveBotArea(bool value)
    {
        View.botBorder.SetActive(value);
    }

    /// <summary>
    /// Returns null when no view is bound, so callers must handle a missing category or property.
    /// </summary>
    public CategoryData GetCategory()
    {
        if (IsViewExist) { return View.GetCategory(); }
        return null;
    }

    public PropertyData GetProperty()
    {
        if (IsViewExist) { return View.GetProperty(); }
        return null;
    }

    /// <summary>
    /// Falls back to a fixed 100 by 50 size when no view is bound.
    /// </summary>
    public Vector2 GetSize() {
        if(IsViewExist) { return new Vector2(View.rectTransform.rect.width, View.rectTransform.rect.height); }
        return new Vector2(100, 50);
    }

    /// <summary>
    /// Read-only rows return false here, so they can never be picked up.
    /// </summary>
    public bool ConsumeDragStart(Vector2 mouse, Vector2 delta)
    {
        if (!canBeEdited) { return false; }
        return IsConsume(mouse, ConsumeTarget.DragArea);
    }

    public bool ConsumeDrag(Vector2 mouse, Vector2 delta)
    {
        // True while the pointer is over this row's drop area, which then shows exactly one of its
        // two borders; otherwise both borders are hidden.
        var async = IsConsume(mouse + delta, ConsumeTarget.DropArea);
        if (async)
        {
            bool isTop = false;

            // The pointer is compared against GetPositionY, the middle of the drop area in screen
            // space: the upper half marks an insert above this row and the lower half an insert below it.
            if (aux.UnityHelpers.AdoptUIToScreen(mouse).y > GetPositionY())
            {
                isTop = true;
            }
            View.topBorder.SetActive(isTop);
            View.botBorder.SetActive(!isTop);
        }
        else
        {
            if (IsViewExist)
            {
                View.topBorder.SetActive(false);
                View.botBorder.SetActive(false);
            }
        }

        return async;
    }

    public bool ConsumeDrop(Vector2 mouse)
    {
        if (!IsViewExist)
            return false;

        Vector2 screenMousePos = aux.UnityHelpers.AdoptUIToScreen(mouse);
        // A drop counts only inside the drop area, and both borders are cleared so no marker
        // remains afterwards.
        if (RectTransformUtility.RectangleContainsScreenPoint(View.dropArea, screenMousePos))
        {
            View.topBorder.SetActive(false);
            View.botBorder.SetActive(false);
            return true;
        }
        return false;
    }

    private enum ConsumeTarget
    {
        DragArea,
        DropArea
    }

    /// <summary>
    /// Shared hit test: it picks either the drag handle or the drop area and checks the converted
    /// pointer against it. Returns false when no view is bound.
    /// </summary>
    private bool IsConsume(Vector2 mouse, ConsumeTarget target)
    {
        if (!IsViewExist) return false;

        Vector2 screenMouse = aux.UnityHelpers.AdoptUIToScreen(mouse);

        RectTransform area = target == ConsumeTarget.DragArea ? View.draggedArea : View.dropArea;
        var containsScreen = RectTransformUtility.RectangleContainsScreenPoint(area, screenMouse);
        if (containsScreen)
        {
            return true;
        }

        return false;
    }

    public float GetPositionY()
    {

        if (!IsViewExist)
            return 0;

        // Uses the world position of the pivot, which gives the middle of the drop area when the
        // pivot is centred vertically; above it means insert before this row.
        return View.dropArea.position.y;
    }

    /// <summary>
    /// Hover is reported only for editable rows over the drag handle, which is the same place a
    /// drag may start.
    /// </summary>
    public bool ConsumeHover(Vector2 mouse)
    {
        return canBeEdited && IsConsume(mouse, ConsumeTarget.DragArea);
    }

    /// <summary>
    /// Hides both markers when a drag ends, wherever it ended.
    /// </summary>
    public void EndDrag()
    {
        if (IsViewExist)
        {
            View.botBorder.SetActive(false);
            View.topBorder.SetActive(false);
        }
    }

    public void GetActiveDropdownGesturesHandlers(List<RectTransform> list)
    {
        if (IsViewExist)
        {
            View.GetActiveDropdownGesturesHandlers(list);
        }
    }

    /// <summary>
    /// Passes input down to the picker only while a view is bound.
    /// </summary>
    public void ConsumeInput(input2.IReusableData inputData)
    {
        if (IsViewExist)
        {
            View.ConsumeInput(inputData);
        }
    }
}
