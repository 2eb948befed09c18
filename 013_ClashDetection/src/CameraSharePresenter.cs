/*
 * Window presenter that links the camera share window's states to the controller. Entering the
 * visible active state enables the controller, and closing or becoming visible but deactivated
 * disables it. No window-specific hotkeys are handled or logged.
 */
using aux;
using UnityEngine;
using ui6.windows;
using ui6.windows.tree;
using ui6;
using input2;

public class CameraSharePresenter : BaseWindowPresenter<CameraShareView>
{
	/// <summary>
	/// Looked up on each access rather than stored.
	/// </summary>
	private CameraShareControler controler => Singleton<CameraShareControler>.Instance;

	public CameraSharePresenter() : base(Singleton<CameraShareView>.Instance) { }

	public override void RefreshCanvasHack()
	{
		view.layoutElement.RefreshCanvasHack();
	}

	protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData) { }
	protected override void FillWindowSpecificHotkeys(Input2Log log) { }

	protected override void EnterClosedState()
	{
		base.EnterClosedState();
		Close();
	}

	protected override void EnterVisibleDeactivatedState()
	{
		base.EnterVisibleDeactivatedState();
		Close();
	}

	protected override void EnterVisibleActiveState()
	{
		base.EnterVisibleActiveState();
		Show();
	}

	void Show()
	{
		controler.SetIsActive(true);
	}

	void Close()
	{
		controler.SetIsActive(false);
	}
}
