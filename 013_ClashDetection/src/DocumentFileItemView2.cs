/*
 * Second column of a file row: shows the notification badge (hidden when the count is zero and
 * coloured when any are new), the sheet's completion date in UTC, and its "Revision Number"
 * description.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;
using aux;

public class DocumentFileItemView2 : DocumentItemView2
{
	[SerializeField]
	private Text versionsElement = default;
	
	[SerializeField]
	private GameObject notifCountObj = default;
	
	[SerializeField]
	private Text notifCountText = default;
	
	[SerializeField]
	private ColorToggle5 notifColorToggle = default;
	
	[SerializeField]
	private SheetDateDisplay sheetDateUI = default;
	
	public void Refresh (DocumentFile model)
	{
		base.Refresh (model);
		
		bool hasNotifs = model.notifications > 0;
		notifCountObj.gameObject.SetActive (hasNotifs);
		notifColorToggle.SetState (model.hasNewNotifications);
		notifCountText.text = model.notifications.ToString ();
		
		var compInfo = SheetsHelper.GetCompleteDateInfo_UTC (model.document);
		sheetDateUI.Display (compInfo);
		
		versionsElement.text = model.document.GetDescription ("Revision Number");
	}
}
