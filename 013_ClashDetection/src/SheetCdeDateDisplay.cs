/*
 * Shows a sheet's CDE modification date or its CDE status, next to an icon for the CDE. Display
 * picks one of four modes from the info and fills only the label or tooltip that mode needs. It
 * then sets the icon, and SetView turns on the element for that mode and off the other three.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SheetCdeDateDisplay : MonoBehaviour
{
    private enum Mode
    {
        TEXT,
        OFFLINE,
        ERROR,
        LOADING
    }

    [SerializeField] private GameObject container;

    [SerializeField] private Text regularLabel;
    [SerializeField] private Text offlineLabel;

    [SerializeField] private GameObject errorComponent;
    [SerializeField] private StaticTooltip errorTooltip;

    [SerializeField] private GameObject loadingComponent;

    [SerializeField] private Image cdeImage;

    public void SetVisible(bool visib)
    {
        container.SetActive(visib);
    }

    public void Display(SheetCDEDate.Date info)
    {
        // 0 is TEXT; every branch below assigns the mode anyway.
        Mode mode = 0;
        if (info.dateCdeModified != null)
        {
            regularLabel.text = Markers2.GetDateString_ToLocal((DateTime) info.dateCdeModified, true, true);
            mode = Mode.TEXT;
        }
        else
        {
            switch (info.otherCdeStatus)
            {
                case SheetCDEDate.OtherDateStatus.IS_LOADING:
                    mode = Mode.LOADING;
                    break;
                case SheetCDEDate.OtherDateStatus.OFFLINE:
                    mode = Mode.OFFLINE;
                    break;
                case SheetCDEDate.OtherDateStatus.ERROR:
                    // A null error string becomes empty tooltip text.
                    errorTooltip.SetText(info.errorString ?? "");
                    mode = Mode.ERROR;
                    break;
                // Any other status blanks the regular label, so text from an earlier call is not
                // left showing.
                default:
                    regularLabel.text = "";
                    mode = Mode.TEXT;
                    break;
            }
        }

        //display the image
        RefreshCdeImage(info.cde);

        //activate the view
        SetView(mode);
    }

    /// <summary>
    /// Builds a new sprite from the texture returned by GetTexture16 on every Display call and
    /// replaces the previous override sprite.
    /// </summary>
    private void RefreshCdeImage(NN<ICde> cdeType)
    {
        cdeImage.overrideSprite = TextureHelper.CreateSprite(cdeType.nn.GetTexture16());
    }

    /// <summary>
    /// Each element is active only for its own mode.
    /// </summary>
    private void SetView(Mode mode)
    {
        regularLabel.gameObject.SetActive(mode == Mode.TEXT);
        offlineLabel.gameObject.SetActive(mode == Mode.OFFLINE);
        errorComponent.SetActive(mode == Mode.ERROR);
        loadingComponent.SetActive(mode == Mode.LOADING);
    }
}
