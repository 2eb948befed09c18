/*
 * Toggle button for a tag that shows its text in a separate title label plus an optional new-tag
 * label, and sizes both labels and the toggle to fit within maxWidth.
 */
using ui.common;
using UnityEngine;

public class TagToggleSelectable : ToggleStrokeButtonSelectable {
    [SerializeField] Area labelsContainer;
    [SerializeField] Element titleLabel;
    [SerializeField] Element newTagLabel;
    [SerializeField] float maxWidth;

    public override void Refresh(string text, bool isSelected, bool isToggled) {
        base.Refresh(text, isSelected, isToggled);

        // The base toggle's own title is blanked so the text is drawn only by titleLabel.
        toggle.Title = string.Empty;
        titleLabel.Title = text;
    }

    void OnEnable() {
        // Subscribed only while enabled; each change of localized text re-measures the widths.
        titleLabel.OnLocalizedTitleWasChanged += HandleLocalizedTextChanged;
        newTagLabel.OnLocalizedTitleWasChanged += HandleLocalizedTextChanged;
    }

    void OnDisable() {
        titleLabel.OnLocalizedTitleWasChanged -= HandleLocalizedTextChanged;
        newTagLabel.OnLocalizedTitleWasChanged -= HandleLocalizedTextChanged;
    }

    public void SetNewTag(bool value) {
        newTagLabel.setEnabled(value);
        RefreshSize();
    }

    void HandleLocalizedTextChanged(string text) {
        RefreshSize();
    }

    void RefreshSize() {
        GUIContent c = new GUIContent(titleLabel.LocalazedText);
        float titleWidth = titleLabel.Style.CalcSize(c).x + titleLabel.margin.left + titleLabel.margin.right;

        float newTagWidth = 0;
        // A disabled new-tag label contributes zero width.
        if(newTagLabel.enabled) {
            c.text = newTagLabel.LocalazedText;
            newTagWidth = newTagLabel.Style.CalcSize(c).x + newTagLabel.margin.left + newTagLabel.margin.right;
        }

        float containerWidth = titleWidth + newTagWidth + labelsContainer.padding.left + labelsContainer.padding.right;

        // Overflow is taken entirely from the title. E.g. title 180, new tag 60 and padding 10+10
        // give 260; with maxWidth 200 the title shrinks by 60 to 120 and the container becomes
        // 200.
        if(containerWidth > maxWidth) {
            float dif = containerWidth - maxWidth;
            titleWidth -= dif;
            containerWidth -= dif;
        }

        titleLabel.setWidth(titleWidth);
        titleLabel.RefreshVisibleText();

        newTagLabel.setWidth(newTagWidth);
        newTagLabel.RefreshVisibleText();

        toggle.setWidth(containerWidth);
    }
}
