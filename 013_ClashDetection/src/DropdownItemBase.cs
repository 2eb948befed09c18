/*
 * Base view for one dropdown row. It shows a label, a selection background and a toggle button,
 * and turns button clicks and pointer enter and exit into plain OnClick, OnBeginHover and
 * OnEndHover events. Subclasses call Refresh to size and fill the row.
 */
using System;
using UnityEngine;
using ui6;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DropdownItemBase : BaseView5, IClickable, IHoverable, IHasHeight, IPointerEnterHandler, IPointerExitHandler
{

    public event Action OnClick;

    [SerializeField]
    protected ZText label;
    [SerializeField]
    private ToggleButton6 thisBtn;
    [SerializeField]
    private Image selectionBg;

    /// <summary>
    /// Fixed row height shared by every item; Refresh also uses it to size the container.
    /// </summary>
    public float height { get; } = HelperV5.UIElementHeight;

    public event Action OnBeginHover;

    public event Action OnEndHover;

    private void Start()
    {
        Initialization();
    }

    /// <summary>
    /// Subclasses that override this must call base, or button clicks stop reaching OnClick.
    /// </summary>
    protected virtual void Initialization()
    {
        thisBtn.OnClick.AddListener(DispatchClick);
    }

    protected void Refresh(string value, bool isSelected, bool isToggled, bool isPassive = false)
    {
        thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        label.text = value;
        selectionBg.enabled = isSelected;
        thisBtn.SetState(isToggled);

        // A passive row still shows its state, but its button cannot be pressed.
        thisBtn.SetInteractable(isPassive == false);
    }

    private void DispatchClick()
    {
        OnClick?.Invoke();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnBeginHover?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        OnEndHover?.Invoke();
    }
}
