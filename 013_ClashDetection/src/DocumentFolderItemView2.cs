/*
 * Second column of a folder row: shows the indicator circle when either condition holds, coloured
 * for blue when multi-select state applies, otherwise as green.
 */
using UnityEngine;
using ui5;

public class DocumentFolderItemView2 : DocumentItemView2
{
	[SerializeField]
	private ColorToggle5 circleColorToggle = default;
	
	[SerializeField]
	private GameObject notifCircle = default;
	
	public void Refresh (DocumentFolder model)
	{
		base.Refresh (model);
		notifCircle.gameObject.SetActive (model.ShowBlueCircle || model.ShowGreenCircle);
		circleColorToggle.SetState (model.ShowBlueCircle);
	}
}
