/*
 * Dropdown row that can show a "new" badge next to its label and can estimate the width a row
 * would need. The estimate adds a fixed base width, the preferred width of the label text and, for
 * new items, the badge's fixed width plus the width of its text.
 */
using UnityEngine;
using UnityEngine.UI;
using ui;
using ui6;
using vim;

/// <summary>
/// Dropdown menu item with addition (subtitle) info, like Assignee name and position.
/// </summary>
public class DropdownItemMulti : DropdownItemBase
{
    [SerializeField]
    private float baseStaticWidth;


    [Header("is new view: holder")]
    [SerializeField]
    private GameObject isNewView;
    [SerializeField]
    private float isNewStaticWidth;

    [Header("is new view: label")]
    [SerializeField]
    private ZText isNewLabel;
    [SerializeField]
    private float isNewLabelMinWidth;

    public void Refresh(string value, bool isSelected, bool isToggled, bool isNew = false, bool isPassive = false)
    {
        base.Refresh(value, isSelected, isToggled, isPassive);
        isNewView.SetActive(isNew);
    }

    /// <summary>
    /// Example: with base 20, label text 80, badge width 10, badge text 12 and a badge minimum of
    /// 30, a new item gives 20 + 80 + 10 + 30 = 140.
    /// </summary>
    public float GetEstimateWidth(string value, bool isNew)
    {
        var result = baseStaticWidth;

        result += GetTextPreferredWidth(label, value);

        if (isNew)
        {
            result += isNewStaticWidth;
            var newTextWidth = GetTextPreferredWidth(isNewLabel, aux.UserText.NewValue);
            // The badge text never counts for less than isNewLabelMinWidth.
            bool isNewTextWidthLess = newTextWidth < isNewLabelMinWidth;
            if (isNewTextWidthLess)
            {
                newTextWidth = isNewLabelMinWidth;
            }
            result += newTextWidth;
        }
        return result;
    }

    private float GetTextPreferredWidth(ZText labelToCheck, string text)
    {
        // Measures with the label's own font settings at its current rect size. The preferred
        // width is divided by pixelsPerUnit to turn it into layout units.
        var textGeneretationSettings = labelToCheck.GetGenerationSettings(labelToCheck.rectTransform.rect.size);
        widthCheckerTextGen.PopulateWithErrors(text, textGeneretationSettings, gameObject);
        return Mathf.Min(widthCheckerTextGen.GetPreferredWidth(text, textGeneretationSettings) / labelToCheck.pixelsPerUnit);
    }

    /// <summary>
    /// Static, so every row shares one generator instead of creating one for each measurement.
    /// </summary>
    private static TextGenerator widthCheckerTextGen = new TextGenerator();
}
