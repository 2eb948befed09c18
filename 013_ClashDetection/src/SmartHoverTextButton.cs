/*
 * Menu entry pairing a Unity Button with a text label and a selection background. Pointer enter
 * and exit become OnBeginHover and OnEndHover, and a button click becomes OnClick. SetSelected
 * switches the background between selectionColor and a fully transparent white.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class SmartHoverTextButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private LayoutElement layout;
    [SerializeField] private Button button;
    [SerializeField] private Image selectionBg;
    [SerializeField] private Color selectionColor;
    [SerializeField] private ZText label;

    /// <summary>
    /// White with alpha 0, so an unselected entry shows no background.
    /// </summary>
    private Color normalBgColor = aux.UnityHelpers.WithAlpha(Color.white, 0);

    public event Action OnClick;
    public event Action OnBeginHover;
    public event Action OnEndHover;

    public bool IsVisible => gameObject.activeSelf;
    /// <summary>
    /// Active means both shown and clickable; arrow-key navigation in the action list skips entries
    /// that are not.
    /// </summary>
    public bool IsActive => IsVisible && button.interactable;
    public string Caption => label.text;
    public Text Label => label;


    private void Start()
    {
        float height = HelperV5.UIElementHeight;
        // Minimum and preferred height both take the shared element height, so layout groups
        // cannot shrink the entry below it.
        layout.minHeight = layout.preferredHeight = height;
        button.onClick.AddListener(Button_OnClick);
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }

    public void SetCaption(string caption)
    {
        label.text = caption;
    }

    public void SetInteractable(bool value)
    {
        button.interactable = value;
    }

    public void SetSelected(bool isSelected)
    {
        selectionBg.color = isSelected ? selectionColor : normalBgColor;    
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnBeginHover?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        OnEndHover?.Invoke();
    }

    private void Button_OnClick()
    {
        OnClick?.Invoke();
    }
}
