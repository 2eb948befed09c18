/*
 * Shows a sheet's date or status with the same four views as the CDE display, but checks the sync
 * date first. A sheet without a sync date shows the pending text. With a sync date and CDE data
 * present, the CDE date or status is shown. With a sync date alone, the sync date itself is shown
 * in local time.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

public class SheetDateDisplay : MonoBehaviour
{
	private enum Mode
	{
		TEXT,
		OFFLINE,
		ERROR,
		LOADING
	}

	[SerializeField] private Text regularLabel;
	[SerializeField] private Text offlineLabel;

	[SerializeField] private GameObject errorComponent;
	[SerializeField] private StaticTooltip errorTooltip;

	[SerializeField] private GameObject loadingComponent;

	public void Display(SheetsHelper.CompleteDateInfo info)
    {
        Mode mode = 0;
        // An unsynced sheet shows the pending text even when CDE data is present.
        if (info.dateEvvirelSync_Utc == null)
        {
            regularLabel.text = aux.UserText.Pending;
            mode = Mode.TEXT;
        }
        else
        {
            // date_utc is used only when there is no CDE data.
            var date_utc = (DateTime)info.dateEvvirelSync_Utc;

            if (info.cdeData != null)
            {
                var data = (SheetCDEDate.Date)info.cdeData;

                if (data.dateCdeModified != null)
                {
                    regularLabel.text = Markers2.GetDateString_ToLocal((DateTime)data.dateCdeModified, true, true);
                    mode = Mode.TEXT;
                }
                else
                {
                    switch (data.otherCdeStatus)
                    {
                        case SheetCDEDate.OtherDateStatus.IS_LOADING:
                            mode = Mode.LOADING;
                            break;
                        case SheetCDEDate.OtherDateStatus.OFFLINE:
                            mode = Mode.OFFLINE;
                            break;
                        case SheetCDEDate.OtherDateStatus.ERROR:
                            errorTooltip.SetText(data.errorString ?? "");
                            mode = Mode.ERROR;
                            break;
                        // Unknown statuses blank the label so no stale date stays visible.
                        default:
                            regularLabel.text = "";
                            mode = Mode.TEXT;
                            break;
                    }
                }
            }
            else
            {
                // Without CDE data the sync date itself is formatted in local time.
                regularLabel.text = Markers2.GetDateString_ToLocal(date_utc, true, true);
                mode = Mode.TEXT;
            }
        }

        SetView(mode);
	}

	private void SetView(Mode mode)
	{
		regularLabel.gameObject.SetActive(mode == Mode.TEXT);
		offlineLabel.gameObject.SetActive(mode == Mode.OFFLINE);
		errorComponent.SetActive(mode == Mode.ERROR);
		loadingComponent.SetActive(mode == Mode.LOADING);
	}
}
