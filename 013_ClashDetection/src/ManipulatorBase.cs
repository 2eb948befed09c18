/*
 * On-screen joystick drawn with IMGUI and driven by single-touch events from the controller on the
 * same object. A first touch moves the back rectangle under the finger, the first move centres the
 * knob in it and sets Activated, and an ended touch or any touch count other than one clears
 * Activated; subclasses move joystickPos and fill axes. OnGUI draws the back, glow and knob only
 * while active, each scaled about its own centre by ui3Scale.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(TouchController))]
public class ManipulatorBase : MonoBehaviour
{
	public Vector2 joystickSize = new Vector2(64, 64);
	public Vector2 joystickGlowSize = new Vector2(98, 98);

    public Texture2D backTexture;
    [SerializeField]
    private Texture2D backTexture2;
	public Texture2D texture;
	public Texture2D textureGlowPress;
	public Texture2D texturePress;
	public Rect backPos;
	public Rect localTouchArea;

	protected Rect joystickPos;
	protected Vector2 axes;

	public Vector2 Axes { get { return axes; } }
	protected Vector2 touchCenter;
	protected MultiTouchController touchController;

	Rect absoluteBackPos;

    void OnEnable()
    {
        InitializeJoystick();
    }

	/// <summary>
	/// localTouchArea is relative to the back rectangle's top-left corner.
	/// </summary>
	protected Rect TouchArea { get {
		Rect res = localTouchArea;
		res.x += BackPos.x;
		res.y += BackPos.y;

		return res;
	} }
	
	protected Rect BackPos{ get {
		// Recomputed on each read as the serialized backPos plus the transform's position scaled
		// by the ui3 screen size, e.g. x 10 with position x 0.25 on a 1024 width gives 266.
		absoluteBackPos = backPos;

			if(transform != null)
			{
				absoluteBackPos.x+= transform.position.x*UnityHelpers.ui3ScreenWidth;
				absoluteBackPos.y+= transform.position.y*UnityHelpers.ui3ScreenHeight;
			}
		return absoluteBackPos;
	} }
	
	protected Rect JoystickPos{ get {
		return joystickPos;
	} }

	protected Rect GlowPos{ get {
		// The glow rect shares the knob's centre; with a 64 knob and a 98 glow it starts 17 pixels
		// up and left of the knob.
		Rect pos = new Rect(JoystickPos);
		pos.x -= (joystickGlowSize.x-JoystickPos.width) / 2;
		pos.y -= (joystickGlowSize.y-JoystickPos.height) /2;
		pos.width = joystickGlowSize.x;
		pos.height = joystickGlowSize.y;
		
		return pos;
	} }

	protected virtual void Awake() {
		touchController = GetComponent<MultiTouchController>();
		touchController.BeganTouch += OnBeganTouch;
		touchController.StationaryTouch += OnStationaryTouch;
		touchController.MovedTouch += OnMovedTouch;
		touchController.EndedTouch += OnEndedTouch;
		touchController.OnTouchCountChanged += OnTouchCountChanged;
		Activated = false;
	}

	protected virtual void OnTouchCountChanged(int touchCount)
	{
		if (!enabled) { return; }
		
		if (!Activated) { return; }
		
		if(UIHelper.IsAnyElementFocusedOrHovered) { return; }
		
		if (touchCount != 1) {
			//Reset manipulator
			Activated = false;
		}
	}

	public bool Activated { get; protected set; }
	
	protected virtual void OnBeganTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		if (Activated) { return; }

		if(UIHelper.IsAnyElementFocusedOrHovered) { return; }

		Vector2 pos = touch.position;
		// Touch y counts up from the bottom while GUI rects count down from the top, so y is
		// flipped against the native screen height.
		pos.y = UnityHelpers.NativeScreenHeight-pos.y;
		
		// Centres the back on the finger; Activated stays false until the first move, so a plain
		// tap draws nothing.
		backPos.x = pos.x - (backPos.width * 0.5f);
		backPos.y = pos.y - (backPos.height * 0.5f);
	}

	protected virtual void OnMovedTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		if (Activated) { return; }
		
		if(UIHelper.IsAnyElementFocusedOrHovered) { return; }
		
		InitializeJoystick();

		Activated = true;
	}

	protected virtual void OnStationaryTouch(TouchInput.Touch touch) {
	}
	
	protected virtual void OnEndedTouch(TouchInput.Touch touch) {
		if (!enabled) { return; }
		
		//Reset manipulator
		Activated = false;
	}


	protected virtual Rect InitRect{ get {
		Rect res = BackPos;
		// Knob-sized rect centred in BackPos: a back at (100,100) sized 200 with a 64 knob gives
		// (168,168).
		res.x += res.width * 0.5f - joystickSize.x * 0.5f;
		res.y += res.height* 0.5f - joystickSize.y * 0.5f;
		res.width = joystickSize.x;
		res.height = joystickSize.y;

		return res;
	} }

	protected Vector3 InitPos { get {
		return new Vector3(InitRect.x + joystickSize.x / 2, InitRect.y + joystickSize.y / 2, 0);
	} }

	protected virtual void InitializeJoystick(){
		joystickPos = InitRect;
		touchCenter =  new Vector3(joystickPos.x  + joystickSize.x / 2,joystickPos.y + joystickSize.y / 2, 0);
		axes =  Vector2.zero;

	}

	protected bool IsInRound(Vector3 pos){
		Vector3 backPos = new Vector3 (BackPos.x + BackPos.width / 2, BackPos.y + BackPos.height / 2, 0);
		// Treats the back as a circle whose radius is half its width, around the back's centre.
		return (Vector3.Distance(pos, backPos) <= BackPos.width / 2);
	}

	void OnGUI()
	{
		OnDraw();
	}
	
	protected virtual void OnDraw()
	{
		if (!Activated) { return; }
		GUI.Box(TouchArea, string.Empty, GUIStyle.none);
		

		Rect scaledBackPos = BackPos;
		// Scales about the centre: a 200-wide rect at scale 1.5 becomes 300 wide and shifts 50
		// left, so its centre stays put.
		scaledBackPos.position = BackPos.center - BackPos.size * 0.5f * UnityHelpers.ui3Scale;
		scaledBackPos.size *= UnityHelpers.ui3Scale;

		Rect scaledGlowPos = GlowPos;
		scaledGlowPos.position = GlowPos.center - GlowPos.size * 0.5f * UnityHelpers.ui3Scale;
		scaledGlowPos.size =  GlowPos.size * UnityHelpers.ui3Scale;

		Rect scaledJoystickPost = JoystickPos;
		scaledJoystickPost.position = JoystickPos.center - JoystickPos.size * 0.5f * UnityHelpers.ui3Scale;
		scaledJoystickPost.size = JoystickPos.size * UnityHelpers.ui3Scale;

		if(backTexture)
		{
			GUI.DrawTexture(scaledBackPos, backTexture);
		}
        if (backTexture2) {
            GUI.DrawTexture(scaledBackPos, backTexture2);
        }
		if(textureGlowPress)
		{
            GUI.DrawTexture(scaledGlowPos, textureGlowPress);
		}
		// The pressed knob texture is drawn whenever assigned; texture is drawn only without it.
		if(texturePress)
		{
			GUI.DrawTexture(scaledJoystickPost, texturePress);
		}
		else 
		{
			GUI.DrawTexture(scaledJoystickPost, texture);
		}
	}


	
}
