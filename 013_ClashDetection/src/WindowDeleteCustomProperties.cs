/*
 * Wraps the delete-confirmation viewer singleton. Show stores the callback, picks the label and
 * enables the canvas. Either button passes true or false to the callback and then hides the
 * window. Visibility is also published through VisibleProp.
 */
using System;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using ui.common;
using AppProfiler;
using aux;

public class WindowDeleteCustomProperties
{
	Action<bool>							callback;
	/// <summary>
	/// Resolved on every access, so each use reads the current singleton instance.
	/// </summary>
	WindowDeleteCustomPropertiesViewer		viewer { get { return Singleton<WindowDeleteCustomPropertiesViewer>.Instance; } }
	EventedProperty<bool>					VisibleProp = new EventedProperty<bool>();

	public WindowDeleteCustomProperties ()
	{
		// The constructor reads the viewer singleton, so it must exist before this object is
		// built.
		viewer.DeleteBtn.onClick.AddListener (OnDeleteBtn_Clicked);
		viewer.CancelBtn.onClick.AddListener (OnCancelBtn_Clicked);

		iGUIHelper.RegisterUI5Msg (VisibleProp);
	}

	void OnDeleteBtn_Clicked ()
	{
		// The callback runs before Hide. If it shows the window again, Hide then disables it.
		if (callback != null) callback (true);
		Hide ();
	}

	void OnCancelBtn_Clicked ()
	{
		if (callback != null) callback (false);
		Hide ();
	}

	void Hide ()
	{
		viewer.canvas.enabled = false;
		VisibleProp.Value = false;
	}

	public void Show (bool hasCategories, Action<bool> callback)
	{
		this.callback = callback;

		// Shows exactly one of the two labels, depending on whether categories are being deleted
		// too.
		viewer.DeleteOnlyPropsLabel.SetActive (!hasCategories);
		viewer.DeletePropsAndCategoriesLabel.SetActive (hasCategories);

		viewer.canvas.enabled = true;
		VisibleProp.Value = true;

		HelperV5.HackRefreshCanvasPixelPerfect (viewer.gameObject);
	}
}
