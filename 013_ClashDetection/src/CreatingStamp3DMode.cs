/*
 * Runs the mode for placing a new 3D stamp. The constructor sets up the positioning bubble from
 * the stamp data, hooks the mode UI's update and cancel button, and shows the UI together with
 * scene collision mode. Press or drag-start casts a ray from the screen point into the scene, then
 * places and shows the bubble, and later drags keep moving it. A click or drag finish raises
 * OnCreate with the bubble position, but only once a press or drag has shown the bubble. The
 * cancel button, or releasing Control when finishWhenCtrlUp is set, raises OnCancel with
 * selectOnCancel, and Close undoes the subscriptions and visibility.
 */
using aux;
using input2;
using UnityEngine;
using UnityEngine.Events;

public class CreatingStamp3DMode : EmptyGestureHandler, IStampMode3D
{
	/// <summary>
	/// Margins start at (0, 0, 81, 33) and are exposed read-only through the IStampMode3D
	/// interface.
	/// </summary>
	EventedProperty<RectOffsetStruct> marginsProp = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 81, 33));
	IGetEventedProperty<RectOffsetStruct> IStampMode3D.marginsProp => marginsProp;

	public StampType addToRecent;

	public IStampDataForCreation stamp { get; set; }

	private IStamp3DCreateUI modeUI;

	private SceneStampPositionningGO bubble;
	private bool finishWhenCtrlUp;
	/// <summary>
	/// Set by Press or DragStart when the bubble is placed. TryFinish ignores clicks and drag ends
	/// until then, so nothing is created before the bubble has a real position.
	/// </summary>
	private bool bubbleObjectCreatedByUserInteraction;
	private MarkerComponent selectOnCancel;

	public event System.Action<MarkerComponent> OnCancel = (MarkerComponent a) => { };
	public event System.Action<Vector3> OnCreate = (Vector3 a) => { };

	public CreatingStamp3DMode(IStamp3DCreateUI modeUI, SceneStampPositionningGO bubble, IStampDataForCreation stamp,
		StampType addToRecent, bool finishWhenCtrlUp, MarkerComponent selectOnCancel)
	{
		this.modeUI = modeUI;
		this.stamp = stamp;
		this.addToRecent = addToRecent;
		this.finishWhenCtrlUp = finishWhenCtrlUp;
		this.selectOnCancel = selectOnCancel;

		this.bubble = bubble;

		// Init hides the bubble before the UI is shown, so nothing appears in the scene until the
		// first press or drag.
		Init();
		SubscribeOnEnter();
		ToggleState(true);
	}

	private void Init()
	{
		bubble.Refresh(stamp.ABR, stamp.colorEnum.ConvertToColor());
		bubble.SetVisible(false);
	}

	public void Close()
	{
		Unsubscribe();
		ToggleState(false);
		CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		bubble.SetVisible(false);
	}

	public void HideBubble() => bubble.SetVisible(false);

	private void ToggleState(bool state)
	{
		modeUI.ToggleVisible(state);
		Singleton<SceneSheet>.Instance.ToggleCollisionMode(state);
	}

	private void Ui_Update()
	{
		// With finishWhenCtrlUp the mode lasts only while a Control key is held. Each UI update
		// with both Control keys released raises OnCancel.
		if (finishWhenCtrlUp) {
			if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) {
				OnCancel(selectOnCancel);
			}
		}
	}

	public bool IsListVisible => true;
	public bool IsFiltersVisible => false;
	public bool IsNavigationAllowed => false;
	public bool IsClick3DHandlerOrBlocker => true;

	public IClicks3DConnection clicks3DHandler => null;

	public bool IsGestureSystemActive => true;

	public bool UIShouldBeVisible => true;

	private void SubscribeOnEnter()
	{
		// Removing the handlers first keeps repeated calls from registering them twice.
		Unsubscribe();
		modeUI.Update += Ui_Update;
		modeUI.cancel.onClick.AddListener(CloseClick);
	}

	private void Unsubscribe()
	{
		modeUI.Update -= Ui_Update;
		modeUI.cancel.onClick.RemoveListener(CloseClick);
	}

	void CloseClick()
	{
		OnCancel(selectOnCancel);
	}

	private void SetBubbleVisible()
	{
		bubbleObjectCreatedByUserInteraction = true;
		bubble.SetVisible(true);
	}

	private void TryFinish()
	{
		if (bubbleObjectCreatedByUserInteraction && OnCreate != null) {
			OnCreate(bubble.Position);
		}
	}

	public override bool Press(Vector2 mouse)
	{
		PositionIssueBubbleByScreenPos(mouse, 10f);
		SetBubbleVisible();
		return true;
	}

	public override bool Click(Vector2 mouse)
	{
		TryFinish();
		return true;
	}

	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eCIRCLE);
		return true;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		// The bubble goes to where the pointer is now, which is the start point plus delta.
		PositionIssueBubbleByScreenPos(mouseFrom + delta, 10f);
		SetBubbleVisible();
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		// For touch input the start point is shifted by the finger offset before the delta is
		// added. DragStart does not apply this shift.
		if (InputHelper.IsCurrentFingerTouch) {
			mouseFrom += InputHelper.fingerOffsetV2;
		}

		PositionIssueBubbleByScreenPos(mouseFrom + delta, 10f);
	}

	public override void FinishDrag()
	{
		TryFinish();
	}

	/// <summary>
	/// Builds a ray from the 3D camera through the adapted screen point and passes
	/// distIfNoCollision, which every caller here sets to 10. It then moves the bubble to the
	/// result, turns it toward the camera and calls DisableScreenshot.
	/// </summary>
	private void PositionIssueBubbleByScreenPos(Vector2 screenPos, float distIfNoCollision)
	{
		var worldPos = MarkersHelper.GetIssuePositionByRay(
				aux.UnityHelpers.Camera3d.ScreenPointToRay(Adopt(screenPos)),
				distIfNoCollision);

		this.bubble.SetPosition(worldPos);
		this.bubble.RotateOnCamera();
		DisableScreenshot.Call();
	}

	private Vector3 Adopt(Vector3 uiPos) => aux.UnityHelpers.AdoptUIToCamera(uiPos);

	public void Consume(IReusableData inputData) => inputData.ConsumeAllData();
	public void Fill(Input2Log log) { }
}
