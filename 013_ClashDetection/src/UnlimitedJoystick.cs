/*
 * Joystick whose knob follows relative finger motion. A touch start centres the back and
 * touchCenter on the finger; each move adds 0.7 of the finger's delta to touchCenter, pulls it
 * back onto a circle of radius maxDistanceFromCenter around the back's centre, places the knob
 * there and derives axes from -1 to 1. It reacts and draws only while Visible, meaning no listed
 * mode is dragging and the current screen is one of six listed ones; an ended touch zeroes axes.
 */
using UnityEngine;
using aux;
using application.logic;
using iGUI;

public class UnlimitedJoystick : ManipulatorBase {
	public Texture leftDefault;
	public Texture leftClick;
	public Texture topDefault;
	public Texture topClick;
	public Texture rightDefault;
	public Texture rightClick;
	public Texture bottomDefault;
	public Texture bottomClick;


	private const float joystickSensitivity = 0.7f;

	[SerializeField]
	private float _maxDistanceFromCenter = 68;
	/// <summary>
	/// The radius grows with ui3Scale, so the 68 default reaches 102 pixels at scale 1.5.
	/// </summary>
	private float maxDistanceFromCenter{ get { return _maxDistanceFromCenter * UnityHelpers.ui3Scale;} }

	private const float padding = 8f;
	private const float buttonWidth = 72f;
	private const float buttonHeight = 72f;

	/// <summary>
	/// A 72 by 72 button rect at the back's left edge, centred vertically; the other button rects
	/// sit likewise at the top, right and bottom edges.
	/// </summary>
	private Rect LeftButton {get{
		Rect res = BackPos;
		
		res.width = buttonWidth;
		res.height = buttonHeight;
		
		res.y = BackPos.center.y -(res.height*0.5f);
		
		return res;
	} }

	private Rect TopButton {get{
		Rect res = BackPos;
		
		res.width = buttonWidth;
		res.height = buttonHeight;
		
		res.x = BackPos.center.x -(res.width *0.5f);
		
		return res;
	}
	}

	private Rect RightButton {get{
		Rect res = BackPos;
	
		res.width = buttonWidth;
		res.height = buttonHeight;
		
		res.x = BackPos.xMax - res.width;
		res.y = BackPos.center.y -(res.height*0.5f);
		
		return res;
	}
	}

	private Rect BottomButton {get{
		Rect res = BackPos;
		
		res.width = buttonWidth;
		res.height = buttonHeight;
		
		res.x = BackPos.center.x -(res.width*0.5f);
		res.y = BackPos.yMax - res.height;
		
		return res;
	}
	}

	public bool Visible { get {

			if(RulerWindow.IsDragging() ||
				(Singleton<Position3dPointMode>.IsInstantiated() && Singleton<Position3dPointMode>.Instance.IsDragging()) ||
				Singleton<SceneSheet>.Instance.IsDragging() ||
				Singleton<SectionPlaneModel>.Instance.IsDragging() ||
				Singleton<SectionBoxModel>.Instance.IsDragging() ||
				LSingleton<StampsMode3D>.Instance.BlocksNavigation())
			{
				return false;
			}
		return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN ||
				Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.TRACK_RECORDER_SCREEN ||
				Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.RULER_SCREEN ||
				Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SECTION_CUT ||
				Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.STAMPS_3D_SCREEN ||
				Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.POSITION_3D_POINT;
			} }

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnBeganTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		if (Activated) { return; }

		if(!Visible) { return; }

		if(UIHelper.IsAnyElementFocusedOrHovered) { return; }

		base.OnBeganTouch(touch);

		touchCenter = touch.position;
		touchCenter.y = UnityHelpers.NativeScreenHeight-touchCenter.y;
	}

	protected override void OnEndedTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		base.OnEndedTouch(touch);
		
		axes = Vector2.zero;
		
	}
	
	protected override void OnMovedTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		// A focused or hovered UI element only blocks starting a drag; once active, moves keep
		// steering.
		if (!Activated&&UIHelper.IsAnyElementFocusedOrHovered) { return; }

		if(!Visible) { return; }

		// Touch delta y points up while GUI y points down, hence the sign change.
		Vector2 deltaPosition = new Vector2 (touch.deltaPosition.x, -touch.deltaPosition.y); 
		touchCenter += deltaPosition * joystickSensitivity;
		
		UpdateTouchCenter();
		UpdateAxes();
		
		Activated = true;
	}

	protected override void OnDraw()
	{
		if(!Visible) return;
		if (!Activated) { return; }

		base.OnDraw();
	}

	/// <summary>
	/// A knob centre 68 pixels right of the back centre at scale 1 gives (-1,0) before the flip and
	/// (1,0) after; a knob above the centre gives positive y.
	/// </summary>
	private void UpdateAxes()
	{
		// Normalize to -1 to 1
		axes = (BackPos.center - JoystickPos.center)/maxDistanceFromCenter;

		// Flip the x coordinate
		axes.x *= -1;
	}
	
	private void UpdateTouchCenter()
	{
		if(Vector3.Distance(touchCenter, BackPos.center) > maxDistanceFromCenter)
		{
			// Touch started beyond the controller radius. Need to adjust position of the controller

			Vector2 toTouch = (touchCenter - BackPos.center);
			toTouch.Normalize();
			
			// E.g. touchCenter (300,200), centre (200,200) and radius 68 give (268,200).
			touchCenter = BackPos.center + toTouch * maxDistanceFromCenter;
		}
		
		joystickPos.x = touchCenter.x - joystickPos.width/2;
		joystickPos.y = touchCenter.y - joystickPos.height/2;
	}
}
