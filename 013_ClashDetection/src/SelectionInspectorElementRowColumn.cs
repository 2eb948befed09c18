/*
 * One text cell inside a row: it holds a label whose width is set from outside, measures its own
 * text width on a later Update, and picks a text colour from its hover and selection state.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementRowColumn : MonoBehaviour
{
    [SerializeField] Text label;
    [SerializeField] LayoutElement layoutElement;
    [SerializeField] ColorToggle5 colorToggle;
    SelectionInspectorElementHeaderColumn column;

    [SerializeField] ColorMultistate5 textColorstate;
    bool isSelected, isHover;

    enum TextColorStates
    {
        Normal, Selected, Hover
    }

    public void SetText(string text)
    {
        label.text = text;
        // Width is only refreshed in the next Update, so reading Width right after SetText still
        // gives the old value.
        recalcWidth = true;
    }

    public void SetWidth(float width)
    {
        layoutElement.preferredWidth = width;
    }

    bool recalcWidth;
    public float Width;
    private void Update()
    {
        if (recalcWidth)
        {
            recalcWidth = false;
            // Preferred text width, plus the label's left inset, plus 2 units of margin.
            Width = label.preferredWidth + label.rectTransform.offsetMin.x + 2;
        }
    }

    private void Column_ChangeActiveStateHandler(bool isActive)
    {
        gameObject.SetActive(isActive);
    }

    private void Column_ChandeWidthHandler(float w)
    {
        SetWidth(w);
    }

    public void SetSelected(bool value)
    {
        colorToggle.SetState(value);
        isSelected = value;
        RefreshTextColorState();
    }

    public void SetHover(bool value)
    {
        isHover = value;
        RefreshTextColorState();
    }

    private void RefreshTextColorState()
    {
        var state = TextColorStates.Normal;
        // Hover wins over selection, so a hovered selected cell shows the hover colour.
        if (isHover) state = TextColorStates.Hover;
        else if (isSelected) state = TextColorStates.Selected;

        textColorstate.State = (int)state;
    }
}
