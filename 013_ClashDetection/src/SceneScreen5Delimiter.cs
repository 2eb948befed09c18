/*
 * Group delimiter row with an optional caption and an optional line; its height is the sum of the
 * parts that are visible.
 */
using UnityEngine;
using ui6;

public class SceneScreen5Delimiter : BaseView5
{
    [SerializeField]
    private RectTransform heightElement;
    [SerializeField]
    private RectTransform labelElement;
    [SerializeField]
    private RectTransform lineElement;

    [SerializeField]
    private ZText label;

    [SerializeField]
    private float labelHeight;
    [SerializeField]
    private float lineHeight;

    public void Refresh(string text, bool visibleLine)
    {
        label.text = text;

        // An empty or null caption hides the label part.
        bool visibleLabel = !string.IsNullOrEmpty(text);
        labelElement.gameObject.SetActive(visibleLabel);
        lineElement.gameObject.SetActive(visibleLine);

        var totalHeight = GetHeightByState(visibleLabel, visibleLine);
        heightElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
    }

    public float GetHeightByState(bool visibleLabel, bool visibleLine)
    {
        float totalHeight = 0;
        if (visibleLabel)
        {
            totalHeight += labelHeight;
        }
        if (visibleLine)
        {
            totalHeight += lineHeight;
        }
        return totalHeight;
    }
}
