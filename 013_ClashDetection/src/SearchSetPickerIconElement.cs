/*
 * Controls the icon layer of one picker row: its position, height, selected style, shared icon,
 * and warning icon with its tooltip. Each setter only changes visuals.
 */
using UnityEngine;
using v5 = ui5;
using ui6;

public class SearchSetPickerIconElement : MonoBehaviour {

    [SerializeField]
    private RectTransform rectTransform;
    [SerializeField]
    private v5.ColorToggleInteractable5 toggleStyle;
    public GameObject ObjectSharedIcon;
    public GameObject ObjectWarningIcon;

    [SerializeField]
    private StaticTooltip tooltip;

    public void SetHeight(float h) {
        Vector2 pos = rectTransform.sizeDelta;
        pos.y = h;
        rectTransform.sizeDelta = pos;
    }

    public void SetIsSelected(bool value) {
        toggleStyle.SetState(value);
    }

    public void SetPosition(Vector2 pos) {
        rectTransform.anchoredPosition = pos;
    }

    public void SetIsShared(bool value) {
        ObjectSharedIcon.SetActive(value);
    }

    /// <summary>
    /// The tooltip text is replaced on every call, including when the warning icon is hidden.
    /// </summary>
    public void SetIsBroken(bool value, string caption) {
        ObjectWarningIcon.SetActive(value);
        tooltip.SetText(caption);
    }
}
