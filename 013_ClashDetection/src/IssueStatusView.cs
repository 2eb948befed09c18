/*
 * Shows an issue status as a coloured label with localized, upper-cased text. For closed issues it
 * adds an icon that tells whether the issue was closed automatically or by hand. The left padding
 * of the layout changes depending on whether the icon is shown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui;
using vim;
using Daltalia.Localization;

public class IssueStatusView : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField]
    private ZText title = null;
    [SerializeField]
    private Image colorableBg = null;
    
    [SerializeField]
    private GameObject automationHolder = null;
    [SerializeField]
    private Image automationImage = null;

    [SerializeField]
    private HorizontalLayoutGroup layout = null;

    [Header("Options")]
    [SerializeField]
    private Sprite automationManualSprite = null;
    [SerializeField]
    private Sprite automationAutoSprite = null;

    [SerializeField]
    private int automationLeftOffset = 3;
    [SerializeField]
    private int noAutomationLeftOffset = 8;

    public void Refresh(vim.Marker.StatusEnum status, bool isAutoClosed)
    {

        MarkersHelper.Status statusData = MarkersHelper.statuses[status];

        colorableBg.color = statusData.color;
        title.text = GetCaption(statusData);

        // Only the Closed status shows the icon; for any other status isAutoClosed has no effect.
        var automationIconVisible = status == vim.Marker.StatusEnum.Closed;
        RefreshAutomationView(automationIconVisible, isAutoClosed);

    }

    private void RefreshAutomationView(bool automationIconVisible, bool isAutoClosed)
    {
        // Closed and auto-closed shows the auto sprite, closed otherwise shows the manual sprite,
        // and any other status hides the holder.
        if (automationIconVisible && isAutoClosed)
        {
            automationHolder.SetActive(true);
            automationImage.sprite = automationAutoSprite;
        }
        else if (automationIconVisible)
        {
            automationHolder.SetActive(true);
            automationImage.sprite = automationManualSprite;
        }
        else
        {
            automationHolder.SetActive(false);
        }

        // With the default values a closed issue gets 3 left padding and any other status gets 8.
        // Right, top and bottom padding are kept.
        var leftOffset = automationIconVisible ? this.automationLeftOffset : this.noAutomationLeftOffset;
        layout.padding = new RectOffset(leftOffset, layout.padding.right, layout.padding.top, layout.padding.bottom);

    }

    private string GetCaption(MarkersHelper.Status statusData)
    {
        // The status text is localized first and then upper-cased for display.
        var text = aux.LSingleton<LocalizationImpl>.Instance.Localize(statusData.text);
        return text.ToUpper();
    }
}
